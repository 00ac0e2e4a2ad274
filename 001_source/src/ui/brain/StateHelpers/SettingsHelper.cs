/*
 * Bridges a UI message channel and the brain for two screens: the user proxy settings and the
 * scheduling, bandwidth and scan-interval policy settings. Requests come in through
 * SendProxySettings, HandleSaveProxy, SendSettingsAndDefaults and HandleSaveSettings. Each one
 * starts an asynchronous call on the brain or on UserPolicySettings, and a completion callback
 * turns the outcome into a message pushed back to the UI through _brain.InvokeAction. Proxy saves
 * first check the script location or server address, and the UI can bypass those checks with
 * overrides. Policy values are cached in _settingsPolicy under a lock, and HandleSaveSettings
 * compares the request against that cache, so it depends on an earlier SendSettingsAndDefaults
 * round having filled it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Helpers;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Utilities;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Holds no proxy state between calls; the only state it keeps is the policy cache that the
    /// settings form shares between the refresh callback and the save handler.
    /// </summary>
    public class SettingsHelper
    {
        #region Enums

        /// <summary>
        /// Method can override UI or server error checks that would prevent the result
        /// from being successful.
        /// </summary>
        private enum SaveOverride
        {
            /// <summary>
            /// Default value passed to JsonParser.GetEnumArray when the request's "overrides" entry
            /// is read; neither save path checks for it.
            /// </summary>
            None,
            /// <summary>
            /// When present in the request, HandleSaveProxyWithScript saves the script proxy even
            /// though the script could not be downloaded.
            /// </summary>
            BadScriptLocation,
            /// <summary>
            /// When present in the request, HandleSaveProxyWithServer saves the manual proxy even
            /// though the server string failed to parse as a Uri.
            /// </summary>
            CantParseServer
        }

        #endregion

        #region Fields

        /// <summary>
        /// Every result for the UI, whether success, failure or the default message, goes out
        /// through this brain's InvokeAction, and it also carries the asynchronous proxy and policy
        /// calls.
        /// </summary>
        private readonly BrainBase _brain;
        /// <summary>
        /// Set only by RefreshUserPolicySettingListHandler and read by HandleSaveSettings; it stays
        /// null until the first refresh callback has run, and HandleSaveSettings dereferences it
        /// without a null check.
        /// </summary>
        private SettingsPolicy _settingsPolicy;
        /// <summary>
        /// Guards _settingsPolicy, because the refresh callback can arrive on another thread while
        /// a save request is reading the cache.
        /// </summary>
        private readonly object _settingsPolicyLockObject = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// The logging context argument is not stored or used; only the brain is kept.
        /// </summary>
        public SettingsHelper(LoggingContext loggingContext, BrainBase brain)
        {
            _brain = brain;
        }

        #endregion

        #region UserPolicyProxy

        /// <summary>
        /// Sends the current (user) proxy configuration to the UI.
        /// </summary>
        public void SendProxySettings(LoggingContext loggingContext)
        {
            // Returns at once; the proxy data reaches the UI later through
            // UserPolicyGetUserProxyCompleted, and no user state is passed along.
            _brain.UserPolicyGetUserProxy(loggingContext, UserPolicyGetUserProxyCompleted, null);
        }

        /// <summary>
        /// Asynchronous callback indicating that current proxy information has been retrieved.
        /// </summary>
        private void UserPolicyGetUserProxyCompleted(MessageResponse messageResponse,
            NoInputMessage noInputMessage, ProxyContextMessage proxyMessage, object userState)
        {
            // The callback receives no caller context, so it builds its own logging context for
            // this step.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]",
                "ProxyHelper.UserPolicyGetUserProxyCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "ProxyHelper.UserPolicyGetUserProxyCompleted"))
            {
                try
                {
                    // Starts with an empty message, so the UI still gets a SetProxySettingsMessage
                    // with default fields when the response holds no proxies or only null entries.
                    SetProxySettingsMessage toUi = new SetProxySettingsMessage();
                    if ((proxyMessage != null) && (proxyMessage.Proxies != null))
                    {
                        // Only the first non-null proxy entry is shown; any further proxies in the
                        // list are ignored.
                        WebProxyItem firstProxy = proxyMessage.Proxies.FirstOrDefault(
                            p => p != null);
                        if (firstProxy != null)
                        {
                            toUi.ProxyType = firstProxy.Type;
                            toUi.Script = firstProxy.Script;
                            toUi.Server = firstProxy.Server;
                            toUi.UserName = firstProxy.Username;
                            // The UI message carries the password as a plain string, converted
                            // here from the stored SecureString.
                            toUi.Password = SecureStringHelper.CreateString(firstProxy.Password);
                        }
                    }
                    _brain.InvokeAction(loggingContext, toUi);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                    // On failure the UI still gets an empty message so it does not wait forever; a
                    // second failure while sending it is swallowed because the outer catch has
                    // nothing else to fall back on.
                    try
                    {
                        SetProxySettingsMessage defaultMessage = new SetProxySettingsMessage();
                        _brain.InvokeAction(loggingContext, defaultMessage);
                    }
                    catch
                    {
                        // Nothing we can do here.
                    }
                }
            }
        }

        /// <summary>
        /// Single exit point for reporting proxy save outcomes to the UI; a failure to send is only
        /// logged and never reaches the caller.
        /// </summary>
        private void SendSaveProxyResult(LoggingContext loggingContext, SaveProxyResult result)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, 
                "ProxyHelper.SendSaveProxyResult"))
            {
                try 
	            {	        
                    SetSaveProxySettingsResultMessage resultMessage = 
                        new SetSaveProxySettingsResultMessage {SaveResult = result};
                    _brain.InvokeAction(loggingContext, resultMessage);
	            }
	            catch (Exception ex)
	            {
		            methodLogging.LogException(LogLevel.Error, ex);
	            }
            }
        }

        /// <summary>
        /// Handles the request to save the user proxy settings.
        /// </summary>
        /// <param name="loggingContext"></param>
        /// <param name="data">The request data.</param>
        public void HandleSaveProxy(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "ProxyHelper.HandleSaveProxy"))
            {
                try
                {
                    // A missing or unreadable "type" falls back to IE, so a request with no type
                    // saves an IE-style proxy with only the supplied credentials.
                    WebProxyType proxyType = (WebProxyType)JsonParser.GetEnum(data, "type",
                        WebProxyType.IE);
                    List<SaveOverride> overrides = JsonParser.GetEnumArray(data, "overrides",
                        SaveOverride.None);
                    string userName = JsonParser.GetString(data, "userName", string.Empty);
                    // Missing userName and password become empty strings, so every branch below
                    // receives a non-null user name and password.
                    SecureString passwordSecure = SecureStringHelper.CreateSecureString(
                        JsonParser.GetString(data, "password", string.Empty));
                    // The IE type stores no address, only the credentials; no validation step
                    // runs, so the result comes only from SetUserProxyCompleted.
                    if (proxyType == WebProxyType.IE) 
                    {
                        WebProxyItem webProxyItem = new WebProxyItem(proxyType, string.Empty,
                            userName, passwordSecure);
                        SaveUserProxy(loggingContext, webProxyItem);
                    }
                    else if (proxyType == WebProxyType.Script)
                    {
                        string script = JsonParser.GetString(data, "script", string.Empty);
                        HandleSaveProxyWithScript(loggingContext, overrides, script, 
                            userName, passwordSecure);
                    }
                    else if (proxyType == WebProxyType.Manual)
                    {
                        string server = JsonParser.GetString(data, "server", string.Empty);
                        HandleSaveProxyWithServer(loggingContext, overrides, server, userName, 
                            passwordSecure);
                    }
                    else
                    {
                        // Any type other than IE, Script or Manual is saved with an empty address
                        // and blank credentials, even if the request supplied them.
                        WebProxyItem webProxyItem = new WebProxyItem(proxyType,
                            string.Empty, string.Empty, SecureStringHelper.CreateSecureString(
                                string.Empty));
                        SaveUserProxy(loggingContext, webProxyItem);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                    // Any failure while reading the request is reported as GeneralError rather
                    // than left unanswered.
                    SendSaveProxyResult(loggingContext, SaveProxyResult.GeneralError);
                }
            }
        }

        private void HandleSaveProxyWithScript(LoggingContext loggingContext,
            List<SaveOverride> overrides, string script, string userName, SecureString password)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "ProxyHelper.HandleSaveProxyWithScript"))
            {
                try
                {
                    string scriptContent = string.Empty;
                    bool scriptWasChanged;
                    // The download always runs first, even when the override is present; with the
                    // override, a failed download still saves the proxy, using whatever content
                    // the helper returned.
                    if (WebProxyClientHelper.DownloadProxyScript(loggingContext,
                        script, null, out scriptContent, out scriptWasChanged) ||
                        overrides.Contains(SaveOverride.BadScriptLocation))
                    {
                        // The downloaded script text is stored with the item, so what is saved
                        // includes the script content as well as its location.
                        WebProxyItem webProxyItem = new WebProxyItem(WebProxyType.Script,
                            script, userName, password)
                        {
                            ScriptContent = scriptContent
                        };
                        SaveUserProxy(loggingContext, webProxyItem);
                    }
                    else
                    {
                        // Without the override the UI is told BadScriptLocation, and it can resend
                        // the same request with BadScriptLocation in "overrides" to force the
                        // save.
                        SendSaveProxyResult(loggingContext, SaveProxyResult.BadScriptLocation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                    SendSaveProxyResult(loggingContext, SaveProxyResult.GeneralError);
                }
            }
        }

        private void HandleSaveProxyWithServer(LoggingContext loggingContext, 
            List<SaveOverride> overrides, string server, string userName, SecureString password)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "ProxyHelper.HandleSaveProxyWithServer"))
            {
                try
                {
                    // The Uri constructor is used only as a validity test, and its result is
                    // discarded; for example, an empty server string throws, so the save is
                    // refused with CantParseServer unless that override is present.
                    bool parsedSuccessfully = false;
                    try
                    {
                        new Uri(server);
                        parsedSuccessfully = true;
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is logged here and not rethrown, so it turns into the
                        // CantParseServer result below instead of GeneralError.
                        methodLogging.LogException(LogLevel.Error, ex);
                    }
                    if (parsedSuccessfully || overrides.Contains(SaveOverride.CantParseServer))
                    {
                        WebProxyItem webProxyItem = new WebProxyItem(WebProxyType.Manual,
                            server, userName, password);
                        SaveUserProxy(loggingContext, webProxyItem);
                    }
                    else
                    {
                        SendSaveProxyResult(loggingContext, SaveProxyResult.CantParseServer);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                    SendSaveProxyResult(loggingContext, SaveProxyResult.GeneralError);
                }
            }
        }

        /// <summary>
        /// Shared by every save path once validation has passed or been overridden; the final
        /// Success or GeneralError is sent later by SetUserProxyCompleted.
        /// </summary>
        private void SaveUserProxy(LoggingContext loggingContext, WebProxyItem userProxy)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "ProxyHelper.HandleSaveProxyWithServer"))
            {
                try
                {
                    // Ask brain to apply changes
                    _brain.UserPolicySetUserProxy(loggingContext, userProxy, 
                        SetUserProxyCompleted, null);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                    // Only a failure to start the brain call is reported here; failures during the
                    // save arrive through the completion callback.
                    SendSaveProxyResult(loggingContext, SaveProxyResult.GeneralError);
                }
            }
        }

        /// <summary>
        /// Callback for asynchronous save user proxy command.
        /// </summary>
        private void SetUserProxyCompleted(MessageResponse messageResponse, 
            ProxyContextMessage proxyContextMessage, SimpleOutputMessage outputMessage, 
            object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, 
                "[HybridAppCommunication]", "ProxyHelper.SetUserProxyCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "ProxyHelper.SetUserProxyCompleted"))
            {
                try
                {
                    // Success requires all three: a successful message outcome, a non-null output
                    // message and its own Success flag; anything else is reported as GeneralError.
                    if ((messageResponse.MessageOutcome != MessageOutcome.Success) ||
                        (outputMessage == null) || !outputMessage.Success)
                    {
                        SendSaveProxyResult(loggingContext, SaveProxyResult.GeneralError);
                    }
                    else
                    {
                        SendSaveProxyResult(loggingContext, SaveProxyResult.Success);
                    }
                }
                catch (Exception ex)
                {
                    // A null messageResponse or any other failure while checking the result ends
                    // up here, and the UI still receives GeneralError.
                    methodLogging.LogException(LogLevel.Warning,
                        "Failed to save user proxy settings", ex);
                    SendSaveProxyResult(loggingContext, SaveProxyResult.GeneralError);
                }
            }
        }
        #endregion
        
        #region SettingsForm

        /// <summary>
        /// Takes the UserPolicySettingList and returns an object 
        /// that caches all of the values in the policy.  This is to be
        /// used between successive requests to the UI to prevent continually 
        /// requesting the same policy values from the Client.
        /// </summary>
        private SettingsPolicy ParseUserPolicySettingsList(
            LoggingContext loggingContext,
            UserPolicySettingList userPolicySettingList)
        {
            // If the list is null, every property of the returned object stays null; the refresh
            // handler passes an empty list instead so that the fallbacks below are used.
            SettingsPolicy settingsPolicy = new SettingsPolicy();

            using (MethodLogging methodLogging = new MethodLogging(
                loggingContext, "SettingsForm.ParseUserPolicySettingsList"))
            {
                if (userPolicySettingList != null)
                {
                    settingsPolicy.NetworkSetting =
                        userPolicySettingList.GetUserPolicySetting(UserPolicySettingNames.UseAllBandwidth);
                    if (settingsPolicy.NetworkSetting == null)
                    {
                        methodLogging.Log(LogLevel.Warning,
                            "Failure to get UseAllBandwidth setting from policy.  " +
                            "Defaulting to not use all bandwidth and device changable.");
                        // Fallback when the lookup returns null: the user may change it, and both
                        // the current and the default value are false, as the log message says.
                        settingsPolicy.NetworkSetting = 
                            UserPolicySetting.CreateUserPolicySettingBoolean(
                            UserPolicySettingNames.UseAllBandwidth.ToString(),
                            true, false, false, false);
                    }

                    settingsPolicy.BackupScheduleEnabled =
                        userPolicySettingList.GetUserPolicySetting(UserPolicySettingNames.EnableTimedScanning);
                    if (settingsPolicy.BackupScheduleEnabled == null)
                    {
                        methodLogging.Log(LogLevel.Warning,
                            "Failure to get BackupScheduleEnabled setting from policy.  " +
                            "Defaulting to not enabled and device changable.");
                        // Same fallback shape as the bandwidth setting: the user may change it,
                        // with current and default values of false.
                        settingsPolicy.BackupScheduleEnabled = 
                            UserPolicySetting.CreateUserPolicySettingBoolean(
                            UserPolicySettingNames.EnableTimedScanning.ToString(),
                            true, false, false, false);
                    }

                    settingsPolicy.BackupScheduleHours =
                        userPolicySettingList.GetUserPolicySetting(UserPolicySettingNames.TimedScanningRange);
                    if (settingsPolicy.BackupScheduleHours == null)
                    {
                        methodLogging.Log(LogLevel.Warning,
                            "Failure to get BackupScheduleHours setting from policy.  " +
                            "Defaulting to 02:00-05:00 and device changable.");
                        // Both the current and the default value become "02:00-05:00", so the form
                        // shows 02:00 to 05:00 for the schedule and for the defaults.
                        settingsPolicy.BackupScheduleHours = 
                            UserPolicySetting.CreateUserPolicySettingString(
                            UserPolicySettingNames.TimedScanningRange.ToString(),
                            true, false, "02:00-05:00", "02:00-05:00");
                    }

                    settingsPolicy.ScannerIntervalMinutes =
                        userPolicySettingList.GetUserPolicySetting(
                        UserPolicySettingNames.ScanningIntervalMinutes);
                    if (settingsPolicy.ScannerIntervalMinutes == null)
                    {
                        methodLogging.Log(LogLevel.Warning,
                            "Failure to get ScannerIntervalMinutes setting from policy.  " +
                            "Defaulting to 1-1440 (with 15 minutes default) and device changable.");
                        // Arguments follow the order current, default, minimum, maximum, the same
                        // order HandleSaveSettings uses, so this fallback has a current value of
                        // 0, a default of 15 and a range of 1 to 1440; the form would then show a
                        // frequency of 0.
                        settingsPolicy.ScannerIntervalMinutes =
                            UserPolicySetting.CreateUserPolicySettingLong(
                            UserPolicySettingNames.ScanningIntervalMinutes.ToString(),
                            true, false, 0, 15, 1, 1440);
                    }
                }
            }

            return settingsPolicy;
        }

        /// <summary>
        /// Returns the part of the userPolicySetting that is in the form HH:MM to
        /// specify the start of a time-based interval.
        /// </summary>
        /// <example>
        /// When userPolicySetting is "02:00-05:00" 02:00 is returned.
        /// </example>
        private string GetStartTime(LoggingContext loggingContext, string userPolicySetting)
        {
            using (MethodLogging methodLogging = new MethodLogging(
                loggingContext, "SettingsForm.GetStartTime"))
            {
                string startTime;
                try
                {
                    // Split never throws on a non-null string, so for a non-null value only the
                    // part before the first '-' is taken and trimmed; for example, " 02:00 -
                    // 05:00" gives "02:00", and a value with no dash is returned whole after
                    // trimming.
                    startTime = userPolicySetting.Split('-')[0].Trim();
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning,
                        "BackupScheduleHours format is invalid or missing.  " +
                        "Should be HH:MM-HH:MM.  " +
                        "Defaulting to 02:00 for start time.", ex);
                    // Reached for a null setting, which throws before the split.
                    startTime = "02:00";
                }

                return startTime;
            }
        }

        /// <summary>
        /// Counterpart of GetStartTime that returns the part after the first dash; for example,
        /// "02:00-05:00" gives "05:00".
        /// </summary>
        private string GetEndTime(LoggingContext loggingContext, string userPolicySetting)
        {
            using (MethodLogging methodLogging = new MethodLogging(
                loggingContext, "SettingsForm.GetEndTime"))
            {
                string endTime;
                try
                {
                    // A value with no dash, such as "02:00", has no element 1 and throws here, so
                    // it falls back to "05:00", as a null value does; with more than one dash,
                    // only the second segment is used.
                    endTime = userPolicySetting.Split('-')[1].Trim();
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning,
                        "BackupScheduleHours format is invalid or missing.  " +
                        "Should be HH:MM-HH:MM.  " +
                        "Defaulting to 05:00 for end time.", ex);
                    endTime = "05:00";
                }

                return endTime;
            }
        }
        
        /// <summary>
        /// Runs as the UserPolicySettings refresh callback; the updated flag and userState are not
        /// read.
        /// </summary>
        private void RefreshUserPolicySettingListHandler(bool updated, UserPolicySettingList policyList, object userState)
        {
            // Created before the try block so that a partly filled message is still sent if
            // building it fails.
            SetSettingsAndDefaultsMessage toUi = new SetSettingsAndDefaultsMessage();
            LoggingContext loggingContext = new LoggingContext(true,
                "SettingsHelper.RefreshUserPolicySettingListHandler",
                "SettingsHelper.RefreshUserPolicySettingListHandler");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "SettingsForm.RefreshUserPolicySettingListHandler"))
            {
                try
                {
                    // The cache is replaced and read in one locked block, so a concurrent
                    // HandleSaveSettings never sees a new policy alongside an old
                    // ScannerIntervalChoices.
                    lock (_settingsPolicyLockObject)
                    {
                        // A null list is swapped for an empty one so that every property gets a
                        // value, from policy or from fallback, and later steps and
                        // HandleSaveSettings can dereference them.
                        _settingsPolicy = ParseUserPolicySettingsList(loggingContext, policyList ?? new UserPolicySettingList());
                        _settingsPolicy.ScannerIntervalChoices 
                            = new ScannerIntervalChoices(loggingContext,
                            _settingsPolicy.ScannerIntervalMinutes);
                        // Interval values are longs in the policy and are narrowed to int for the
                        // UI message.
                        toUi.RecommendedFrequency 
                            = (int)_settingsPolicy.ScannerIntervalChoices.RecommendedInterval;
                        toUi.Frequencies =
                            _settingsPolicy.ScannerIntervalChoices.ScannerIntervalMinutes.Select(
                                sim => (int) sim).ToList();
                        toUi.Frequency
                            = (int)_settingsPolicy.ScannerIntervalMinutes.LongRuntimeSetting;
                        toUi.UserCanChangeFrequency 
                            = _settingsPolicy.ScannerIntervalMinutes.DeviceChangable;
                        
                        toUi.UseAllBandwidth 
                            = _settingsPolicy.NetworkSetting.BooleanRuntimeSetting;
                        toUi.UseAllBandwidthIsRecommended 
                            = _settingsPolicy.NetworkSetting.BooleanDefault;
                        toUi.UserCanEditBandwidth 
                            = _settingsPolicy.NetworkSetting.DeviceChangable;
                        
                        toUi.BackupScheduleEnabled 
                            = _settingsPolicy.BackupScheduleEnabled.BooleanRuntimeSetting;
                        toUi.UserCanEnableScheduling 
                            = _settingsPolicy.BackupScheduleEnabled.DeviceChangable;
                        
                        toUi.ScheduledStartTime 
                            = GetStartTime(loggingContext,
                            _settingsPolicy.BackupScheduleHours.StringRuntimeSetting);
                        toUi.ScheduledEndTime 
                            = GetEndTime(loggingContext,
                            _settingsPolicy.BackupScheduleHours.StringRuntimeSetting);

                        // The same start and end split is applied to the policy default, so the UI
                        // can offer a reset to the defaults alongside the current schedule.
                        toUi.DefaultStartTime
                            = GetStartTime(loggingContext,
                            _settingsPolicy.BackupScheduleHours.StringDefault);
                        toUi.DefaultEndTime
                            = GetEndTime(loggingContext,
                            _settingsPolicy.BackupScheduleHours.StringDefault);

                        toUi.UserCanChangeScheduleTimes
                            = _settingsPolicy.BackupScheduleHours.DeviceChangable;
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error,
                        "Unexpected exception while setting up the settings dialog.", ex);
                }
            }

            // Sent outside both the lock and the logging scope, and sent even after an exception,
            // so the UI always gets an answer, which may have default fields.
            _brain.InvokeAction(loggingContext, toUi);
        }

        /// <summary>
        /// Returns at once; the cache is refreshed and the UI updated only when
        /// RefreshUserPolicySettingListHandler runs, which must happen before HandleSaveSettings is
        /// used.
        /// </summary>
        public void SendSettingsAndDefaults(LoggingContext loggingContext)
        {
            UserPolicySettings.RefreshInstance(loggingContext,
                RefreshUserPolicySettingListHandler, null);
        }

        #endregion

        #region HandleSettingsSave

        /// <summary>
        /// Completion callback for SaveUserSettings; it reports only success or failure to the UI
        /// and does not refresh the cached policy.
        /// </summary>
        private void SaveUserSettingsCompleted(MessageResponse messageResponse,
            UserPolicySettingList policyList, SimpleStringMessage output, object userState)
        {
            // Starts as a failure so that any exception below, or a null messageResponse, reaches
            // the UI as Success = false.
            SetSavingSettingsResultMessage toUi = new SetSavingSettingsResultMessage
            {
                Success = false
            };
            LoggingContext loggingContext = new LoggingContext(true,
                "SettingsHelper.SaveUserSettingsCompleted",
                "SettingsHelper.SaveUserSettingsCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext,
                "SettingsHelper.SaveUserSettingsCompleted"))
            {
                try
                {
                    // This detailed dump, which includes the returned string value, is built only
                    // when diagnostic logging is on.
                    if (methodLogging.MethodLogLevel == LogLevel.Diagnostic)
                    {
                        StringBuilder information = new StringBuilder();
                        information.Append("MessageOutcome = " + messageResponse.MessageOutcome);
                        information.Append(", Information = " + messageResponse.Information);
                        information.AppendLine(", ErrorCode = " + messageResponse.ErrorCode);
                        information.Append("SimpleStringMessage.success = " +
                            output?.Success.ToString());
                        information.AppendLine("SimpleStringMessage.value = " + output?.Value);

                        methodLogging.Log(LogLevel.Diagnostic, "SaveUserSettings completed.",
                            information.ToString());
                    }
                    // Only the message outcome decides success; the output message's own Success
                    // flag is logged but not checked.
                    if (messageResponse.MessageOutcome == MessageOutcome.Success)
                    {
                        toUi.Success = true;
                    }
                    else
                    {
                        StringBuilder information = new StringBuilder();
                        information.Append("MessageOutcome = " + messageResponse.MessageOutcome);
                        information.Append(", Information = " + messageResponse.Information);
                        information.AppendLine(", ErrorCode = " + messageResponse.ErrorCode);

                        methodLogging.Log(LogLevel.Warning,
                            "Failure to save user policy settings.", information.ToString());
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning,
                        "Unexpected exception in SaveUserSettingsCompleted", ex);
                }
            }

            _brain.InvokeAction(loggingContext, toUi);
        }

        /// <summary>
        /// Handles a request to save settings from the UI.
        /// </summary>
        public void HandleSaveSettings(LoggingContext loggingContext, JObject request)
        {
            // These will hold all of the user policy settings that need to be saved 
            // to the client.
            List<UserPolicySetting> userPolicySettings = new List<UserPolicySetting>();
            lock (_settingsPolicyLockObject)
            {
                // Missing start or end times in the request fall back to the policy defaults, not
                // to the current schedule. For example, if the runtime value is "02:00-05:00" and
                // the request has startTime "03:00" and no endTime, the range becomes
                // "03:00-05:00", which differs and is saved.
                string defaultStartTime = GetStartTime(loggingContext, 
                    _settingsPolicy.BackupScheduleHours.StringDefault);
                string defaultEndTime = GetEndTime(loggingContext,
                    _settingsPolicy.BackupScheduleHours.StringDefault);
                string startTime = JsonParser.GetString(request, "startTime",
                    defaultStartTime);
                string endTime = JsonParser.GetString(request, "endTime", defaultEndTime);
                bool scheduledBackups = JsonParser.GetBoolean(request, "scheduledBackups", false);
                // A request without "frequency" is treated as 15 minutes; a missing
                // "scheduledBackups" or "useAllBandwidth" is treated as false, which counts as a
                // change when the current value is true.
                int frequency = JsonParser.GetInt(request, "frequency", 15);
                bool useAllBandwidth = JsonParser.GetBoolean(request, "useAllBandwidth", false);

                UserPolicySetting networkSetting = _settingsPolicy.NetworkSetting;
                // Create user policy setting for bandwidth level
                if (_settingsPolicy.NetworkSetting.DeviceChangable)
                {
                    // True exactly when the requested value differs from the current one, so an
                    // unchanged bandwidth choice is not sent.
                    if (networkSetting.BooleanRuntimeSetting && !useAllBandwidth ||
                        !networkSetting.BooleanRuntimeSetting && useAllBandwidth)
                    {
                        userPolicySettings.Add(
                            UserPolicySetting.CreateUserPolicySettingBoolean(
                                UserPolicySettingNames.UseAllBandwidth.ToString(),
                                networkSetting.DeviceChangable,
                                true,
                                useAllBandwidth,
                                networkSetting.BooleanDefault));
                    }
                }

                UserPolicySetting scheduleEnabledSetting
                    = _settingsPolicy.BackupScheduleEnabled;
                // Create user policy setting for enabling Scheduling
                if (scheduleEnabledSetting.DeviceChangable &&
                    scheduleEnabledSetting.BooleanRuntimeSetting != scheduledBackups)
                {
                    userPolicySettings.Add(
                        UserPolicySetting.CreateUserPolicySettingBoolean(
                            UserPolicySettingNames.EnableTimedScanning.ToString(),
                            scheduleEnabledSetting.DeviceChangable,
                            true,
                            scheduledBackups,
                            scheduleEnabledSetting.BooleanDefault));
                }

                UserPolicySetting scheduleHoursSetting
                    = _settingsPolicy.BackupScheduleHours;
                if (scheduleHoursSetting.DeviceChangable)
                {
                    // Rebuilt in the same "start-end" form that GetStartTime and GetEndTime split,
                    // so an unchanged pair compares equal to the stored value.
                    string scheduleHours = string.Format("{0}-{1}",
                        startTime, endTime);
                    if (scheduleHoursSetting.StringRuntimeSetting.CompareTo(
                        scheduleHours) != 0)
                    {
                        userPolicySettings.Add(
                            UserPolicySetting.CreateUserPolicySettingString(
                                UserPolicySettingNames.TimedScanningRange.ToString(),
                                scheduleHoursSetting.DeviceChangable,
                                true,
                                scheduleHours,
                                scheduleHoursSetting.StringDefault));
                    }
                }

                UserPolicySetting frequencySetting
                    = _settingsPolicy.ScannerIntervalMinutes;
                if (frequencySetting.DeviceChangable
                    && frequencySetting.LongRuntimeSetting != frequency)
                {
                    // The default, minimum and maximum are copied from the cached setting, and
                    // only the current value changes; the requested frequency is not checked
                    // against that range here.
                    userPolicySettings.Add(
                        UserPolicySetting.CreateUserPolicySettingLong(
                            UserPolicySettingNames.ScanningIntervalMinutes.ToString(),
                            frequencySetting.DeviceChangable,
                            true,
                            frequency,
                            frequencySetting.LongDefault,
                            frequencySetting.LongMinimum,
                            frequencySetting.LongMaximum));
                }
            }

            // With nothing to save, the brain is not called and the UI is told the save succeeded
            // right away.
            if (userPolicySettings.Count == 0)
            {
                // Nothing has actually changed.
                _brain.InvokeAction(loggingContext,
                    new SetSavingSettingsResultMessage
                    {
                        Success = true
                    });
                return;
            }

            UserPolicySettingList newUserPolicySettingList
                = new UserPolicySettingList(userPolicySettings.ToArray());

            // The outcome reaches the UI only through SaveUserSettingsCompleted.
            _brain.SaveUserSettings(loggingContext, newUserPolicySettingList,
                SaveUserSettingsCompleted, null);

        }
        #endregion

        #region Nested Types
        /// <summary>
        /// Cache of the four policy settings that the form needs, plus the interval choices derived
        /// from one of them; it is filled in two steps by RefreshUserPolicySettingListHandler and
        /// then read by HandleSaveSettings.
        /// </summary>
        private class SettingsPolicy
        {
            #region Properties

            /// <summary>
            /// Not set by ParseUserPolicySettingsList; the refresh handler assigns it afterwards
            /// from ScannerIntervalMinutes.
            /// </summary>
            public ScannerIntervalChoices ScannerIntervalChoices { get; set; }
            public UserPolicySetting BackupScheduleEnabled { get; set; }
            public UserPolicySetting NetworkSetting { get; set; }
            public UserPolicySetting BackupScheduleHours { get; set; }
            public UserPolicySetting ScannerIntervalMinutes { get; set; }
            #endregion
        }
        #endregion

    }
}
