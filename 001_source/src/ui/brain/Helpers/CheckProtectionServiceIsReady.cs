/*
 * Opens communication with the protection service and checks that the service comes online before
 * the application uses it. Go builds the service wrapper through
 * InitializeProtectionServiceCommunications, which also initialises the user policy settings with
 * that wrapper. Go then waits up to the IPC timeout for the service's online event. It returns the
 * wrapper only if the service reports itself online; otherwise it disposes of the wrapper and
 * returns null.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Messaging;
using System;
using ui.brain.ProtectionService;

namespace ui.brain.Helpers
{
    public static class CheckProtectionServiceIsReady
    {
        #region Public Static Methods

        public static IProtectionService Go(LoggingContext loggingContext, ClientPolicySetting clientPolicySettings)
        {
            using (MethodLogging ml = new MethodLogging(loggingContext, "ProgramStart.Application_ThreadException"))
            {
                IProtectionService protectionServiceCommunication = InitializeProtectionServiceCommunications(loggingContext);
                // The wrapper variable is null here, so returning it hands null back to the
                // caller.
                if (protectionServiceCommunication == null)
                {
                    ml.Log(LogLevel.Critical, "Failed to initialize communications with protection service.  Program closing.");
                    return protectionServiceCommunication;
                }

                // Wait for PS to declare itself online
                protectionServiceCommunication.ServerOnlineEvent.WaitOne(clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000);

                // The online flag, not the result of the wait, decides the outcome, so a wait that
                // times out is still accepted if the flag is set.
                if (!protectionServiceCommunication.ProtectionServiceOnline)
                {
                    ml.Log(LogLevel.Critical, "Protection Service not online, cannot run the application.");

                    try
                    {
                        // The dispose call is given 2000 ms to finish.
                        int timeOutMs = 2000;

                        // Any exception from disposal is swallowed so that the caller still gets
                        // its null result.
                        protectionServiceCommunication.Dispose(loggingContext, timeOutMs);
                    }
                    catch
                    {
                        // ignore any errors
                    }
                    // Null tells the caller the service is not usable.
                    return null;
                }
                else
                {
                    return protectionServiceCommunication;
                }
            }
        }
        #endregion Public Static Methods

        #region Private Static Methods

        /// <summary>
        /// Returns a wrapper from the factory, or null if creating it or initialising the user
        /// policy settings throws.
        /// </summary>
        private static IProtectionService InitializeProtectionServiceCommunications(LoggingContext loggingContext)
        {
            using (MethodLogging ml = new MethodLogging(loggingContext, "Program.InitializeProtectionServiceCommunications"))
            {
                IProtectionService protectionServiceCommunication = null;
                try
                {
                    protectionServiceCommunication = ProtectionServiceWrapperFactory.GetWrapper(loggingContext);
                    // The user policy settings are tied to this wrapper, so they are set up only
                    // once the factory has produced one.
                    UserPolicySettings.InitialiseUserPolicySettingsInstance(loggingContext, protectionServiceCommunication);
                    
                    return protectionServiceCommunication;
                }
                catch (Exception e)
                {
                    ml.LogException(LogLevel.Critical, "Unable to initialize communications with Protection Service", e);
                    // Disposes of the wrapper only if the factory produced one before the
                    // exception; the same 2000 ms timeout is used here.
                    protectionServiceCommunication?.Dispose(loggingContext, 2000);
                }

                return null;
            }
        }
        #endregion
    }
}
