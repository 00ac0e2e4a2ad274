/*
 * Keeps one shared instance that caches the user policy setting list fetched from a protection
 * service. InitialiseUserPolicySettingsInstance must run first: until then Instance is null, so
 * RefreshInstance returns false and GetUserPolicySetting returns null. A refresh sends a fixed set
 * of setting names to IProtectionService.GetUserPolicySettings with a callback and a bundle
 * holding the caller's handler and state. When the service completes, GetUserSettingsCompleted
 * replaces the cached list with the returned list on success or with null otherwise, then invokes
 * the caller's handler from a finally block. Readers use GetUserPolicySetting, which returns null
 * when the instance or the list is missing.
 */
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using ui.brain.ProtectionService;

namespace ui.brain
{
    public class UserPolicySettings
    {
        /// <summary>
        /// Build the static UserPolicySettings instance
        /// </summary>
        /// <param name="context"></param>
        /// <param name="psc"></param>
        public static void InitialiseUserPolicySettingsInstance(LoggingContext context, IProtectionService psc)
        {
            // Calling this again replaces the instance, and the new instance starts with an empty
            // list, so any settings fetched earlier are dropped.
            Instance = new UserPolicySettings(context, psc);
        }

        /// <summary>
        /// Return the user setting list - used for LM 31869
        /// </summary>
        public UserPolicySettingList UserPolicySettingList { get; private set; } = new UserPolicySettingList();



        /// <summary>
        /// This is set once by the constructor. If it is null, every refresh returns false without
        /// sending anything.
        /// </summary>
        IProtectionService _ProtectionServiceCommunication;

        /// <summary>
        /// The logging context is accepted but not kept.
        /// </summary>
        private UserPolicySettings(LoggingContext context, IProtectionService psc)
        {
            _ProtectionServiceCommunication = psc;
        }

        public static UserPolicySettings Instance { get; private set; }

        /// <summary>
        /// Call to refresh the in-memory Instance of this object
        /// </summary>
        internal static bool RefreshInstance(LoggingContext loggingContext, RefreshUserPolicySettingListHandler refreshUserPolicySettingListHandler, object userState)
        {
            // Copying Instance to a local means a concurrent re-initialisation cannot swap the
            // object between the null check and the call.
            var instance = Instance;
            if (instance != null)
            {
                return instance.RefreshPolicySettings(loggingContext, refreshUserPolicySettingListHandler, userState);
            }

            return false;

        }

        /// <summary>
        /// Refresh the policy settings -> We're expecting this to get:
        /// 1. ID (HandlerFunctions.DRMOnlyID) for PRISM mode (internal company / non-managed device
        ///   2. TrialExpiryInDays.
        /// </summary>
        /// <param name="loggingContext"></param>
        public bool RefreshPolicySettings(LoggingContext loggingContext, RefreshUserPolicySettingListHandler refreshUserPolicySettingListHandler, object userState)
        {
            // forcibly get the ids for:
            if (refreshUserPolicySettingListHandler == null) return false;
            // When either early return fires, the handler is never invoked. A true result only
            // means the request was sent; the handler later reports whether it succeeded.
            if (_ProtectionServiceCommunication == null) return false;

            // The names go out as the enum members' string forms, so the service must recognise
            // those exact spellings.
            string[] prismSettings = new string[] {UserPolicySettingNames.IsDRMOnly.ToString(),
                                                 UserPolicySettingNames.TrialExpiryTimeInDays.ToString(), 
                                                 UserPolicySettingNames.DRMDemoTimeInDays.ToString(),
                                                 UserPolicySettingNames.DRMDemoItemsPerHour.ToString(),
                                                 UserPolicySettingNames.FileProtectionLogFileLocation.ToString(),

                                                 (UserPolicySettingNames.PrismAuthenticationType).ToString(),
                                                 (UserPolicySettingNames.MacosCoreServicesKnownLocationTags).ToString(),
                                                 (UserPolicySettingNames.DigitalFileShieldLogFileLocation).ToString(),
                                                 (UserPolicySettingNames.DigitalFileShieldLogLevel).ToString(),
                                                 (UserPolicySettingNames.FileProtectionLogLevel).ToString(),
                                                 (UserPolicySettingNames.AutoBubbleModeEnabled).ToString(),
                                                 (UserPolicySettingNames.DDrmMode).ToString(),
                                                 (UserPolicySettingNames.NDrmMode).ToString(),
                                                 (UserPolicySettingNames.ZkSkyServerLocation).ToString()
            };


            // create our input to get the specific settings
            var userSettingsInput = new GetUserPolicySettingInput(prismSettings);

            // The service passes this bundle back as the opaque user state. That lets the single
            // completion method route each response to the handler and state of the caller that
            // asked for it.
            var localCallbackInformation = new LocalCallbackInformation();
            localCallbackInformation.RefreshUserPolicySettingListHandler = refreshUserPolicySettingListHandler;
            localCallbackInformation.UserState = userState;

            _ProtectionServiceCommunication
                .GetUserPolicySettings(loggingContext, userSettingsInput, GetUserSettingsCompleted, localCallbackInformation);

            return true;
        }

        private class LocalCallbackInformation
        {
            public RefreshUserPolicySettingListHandler RefreshUserPolicySettingListHandler;
            public object UserState;
        }

        private void GetUserSettingsCompleted(MessageResponse messageResponse, GetUserPolicySettingInput input, UserPolicySettingList policyList, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "GetUserSettingsCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ProgramStart.GetUserSettingsCentralisedCompletedHandler"))
            {
                // This assumes the state handed back is the bundle passed to
                // GetUserPolicySettings. The cast happens outside the try, so the finally that
                // calls the handler does not cover it.
                LocalCallbackInformation localCallbackInformation = (LocalCallbackInformation)userState;
                RefreshUserPolicySettingListHandler refreshUserPolicySettingListHandler = localCallbackInformation.RefreshUserPolicySettingListHandler;

                bool succeeded = false;

                try
                {
                    // The detailed entry is only built at Debug level, which avoids string
                    // formatting on every completion otherwise.
                    if (methodLogging.MethodLogLevel == LogLevel.Debug)
                    {
                        var logEntry = new System.Text.StringBuilder();

                        logEntry.Append("MessageOutcome = " + messageResponse.MessageOutcome);
                        logEntry.Append(", Information = " + messageResponse.Information);
                        logEntry.AppendLine(", ErrorCode = " + messageResponse.ErrorCode);

                        // The service may return a null list, a null array or an empty array. All
                        // three cases log the placeholder line instead of the list.
                        if (policyList != null && policyList.UserPolicySettings != null && policyList.UserPolicySettings.Length > 0)
                        {
                            logEntry.AppendLine(policyList.ToString());
                        }
                        else
                        {
                            logEntry.AppendLine("No policy items returned.");
                        }

                        methodLogging.Log(LogLevel.Debug, "GetUserSettings completed.", logEntry.ToString());

                    }


                    // test to see if it's been rejected
                    if (messageResponse.MessageOutcome == MessageOutcome.Success)
                    {
                        // got it!  Store it.
                        UserPolicySettingList = policyList;
                        // succeeded stays false for any non-success outcome or any exception
                        // thrown before this point, and the handler is told false.
                        succeeded = true;
                    }
                    else
                    {
                        // Ignore cancelled - we don't want to log it.
                        if (messageResponse.MessageOutcome != MessageOutcome.Cancelled)
                        {
                            // This warning is written only for failures other than Cancelled. A
                            // cancelled request still clears the cached list below.
                            var logEntry = new System.Text.StringBuilder();
                            logEntry.Append("MessageOutcome = " + messageResponse.MessageOutcome);
                            logEntry.Append(", Information = " + messageResponse.Information);
                            logEntry.AppendLine(", ErrorCode = " + messageResponse.ErrorCode);

                            methodLogging.Log(LogLevel.Warning, "Failure to get user policy settings.", logEntry.ToString());
                        }

                        // flag null...
                        UserPolicySettingList = null;
                    }

                }
                finally
                {
                    // Because this runs in finally, the handler is called even if logging throws.
                    // After a failure it receives false and a null list, which is the same null
                    // that later lookups will see.
                    refreshUserPolicySettingListHandler.Invoke(succeeded, UserPolicySettingList, localCallbackInformation.UserState);
                }


            }
        }


        /// <summary>
        /// Central function to get a specific user policy setting value
        /// </summary>
        /// <param name="userPolicySettingNames"></param>
        /// <returns></returns>
        public static UserPolicySetting GetUserPolicySetting(UserPolicySettingNames userPolicySettingNames)
        {
            // The local copy guards against Instance changing between the null check and its use.
            var instance = Instance;
            if (instance == null) return null;
            var userPolicySettingList = instance.UserPolicySettingList;
            if (userPolicySettingList == null) return null;

            // For example, if a refresh failed, the list is null, so a lookup of IsDRMOnly returns
            // null here rather than throwing.
            return userPolicySettingList.GetUserPolicySetting(userPolicySettingNames);
        }


    }



}
