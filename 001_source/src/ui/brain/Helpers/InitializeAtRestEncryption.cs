/*
 * Runs the at-rest encryption setup handshake with the protection service and reduces the outcome
 * to an integer exit code. Go asks for the current setup state and blocks on a shared event until
 * the completion handler stores the reply. It stops early if no reply arrives or another process
 * has completed setup. Otherwise it asks the service to initialise encryption with the state it
 * received, asks for the state again, and maps the new state to a log message and a return code.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Messaging;
using System;
using System.Threading;
using System.Windows.Forms;
using ui.brain.ProtectionService;
using ui.brain;

namespace ui.brain.Helpers
{
    public static class InitializeAtRestEncryption
    {
        #region Public Static Methods

        /// <summary>
        /// Returns 0 when setup is complete or was handled by another process, -4 when a state
        /// request got no usable reply in time, and -5 for any other resulting state.
        /// </summary>
        public static int Go(LoggingContext loggingContext, IProtectionService protectionServiceCommunication, ClientPolicySetting clientPolicySettings, bool performVisualAreInitialization, bool performSilentAreInitialization)
        {
            int returnCode;
            using (MethodLogging ml = new MethodLogging(loggingContext, "InitializeARE.Go"))
            {
                LogLevel level = LogLevel.Info;

                // get ARE state, we'll use SynchronizationContext to marshal back to GUI thread

                protectionServiceCommunication.SynchronizationContext = SynchronizationContext.Current;
                // The event is reset before each request so that the wait below ends only when
                // this request's reply has been handled.
                _GetAreStateCompleted.Reset();
                protectionServiceCommunication.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(), GetAtRestEncryptionStatePostInitCompleted, null);
                // A timed-out wait or a missing stored state both lead to -4. With a 30-second
                // setting, the wait lasts up to 30000 ms.
                if (!_GetAreStateCompleted.WaitOne(clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000) || (_GetAreStateOutput == null))
                {
                    FailedAreInitDueToCommTimeout(ml, performVisualAreInitialization);
                    return -4;
                }

                // Determine if we're in charge of ARE setup:
                // If we're not in charge of the ARE setup, set the OK exit code to keep the application open.

                if (_GetAreStateOutput.InitState == AtRestEncryptionInitState.CompletedByOtherProcess)
                {
                    // Another process owns the setup, so this process returns 0 without
                    // initialising encryption.
                    String msg = ResourceHelper.GetResourceString(StringNames.AREInit_CompletedByAnotherProcess);
                    ml.Log(LogLevel.Info, msg);
                    returnCode= 0;
                    return returnCode;
                }


                // The state returned by the first request is passed into the initialisation call.
                protectionServiceCommunication.InitializeEncryption(loggingContext, _GetAreStateOutput);
                // Clearing the stored state before the second request means a null after the wait
                // can only mean that no successful reply arrived.
                _GetAreStateCompleted.Reset();
                _GetAreStateOutput = null;
                protectionServiceCommunication.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(), GetAtRestEncryptionStatePostInitCompleted, null);
                // The wait's result is not checked here; the null test that follows covers both a
                // timeout and a failed reply.
                _GetAreStateCompleted.WaitOne(clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000);
                if (_GetAreStateOutput == null)
                {
                    FailedAreInitDueToCommTimeout(ml, performVisualAreInitialization);
                    return -4;
                }

                // Check the various resulting ARE init state
                String msgToDisplay;
                // The state after initialisation picks the message, the log level and the return
                // code.
                switch (_GetAreStateOutput.InitState)
                {
                    case AtRestEncryptionInitState.CompletedByOtherProcess:
                        msgToDisplay = ResourceHelper.GetResourceString(StringNames.AREInit_CompletedByAnotherProcess);
                        level = LogLevel.Info;
                        returnCode = 0;
                        break;
                    case AtRestEncryptionInitState.CompletedPreviously:
                        // A previously completed setup returns 0 whatever its recorded failure
                        // reason; the reason only chooses which message is logged.
                        if (_GetAreStateOutput.FailureReason == AtRestEncryptionInitFailureReason.AtRestEncryptionSucceeded)
                        {
                            msgToDisplay = ResourceHelper.GetResourceString(StringNames.AtRestEncryption_InitError_Success);
                        }
                        else if (_GetAreStateOutput.FailureReason == AtRestEncryptionInitFailureReason.NoDRMUsersAvailable)
                        {
                            msgToDisplay = ResourceHelper.GetResourceString(StringNames.NoDataProtectionUsersAvailable);
                        }
                        else
                        {
                            msgToDisplay = ResourceHelper.GetResourceString(StringNames.AtRestEncryption_InitError_PreviouslyFailed);
                        }
                        level = LogLevel.Info;
                        returnCode = 0;
                        break;
                    // Any other state is treated as a failed initialisation, and its failure
                    // reason is formatted into a Warning message.
                    default:
                        msgToDisplay = UIHelpers.FormatEncryptionInitFailureMessage(_GetAreStateOutput.FailureReason);
                        level = LogLevel.Warning;
                        returnCode = -5;
                        break;
                }

                // The chosen message is logged at the level chosen in the switch, Info for the two
                // completed states and Warning otherwise.
                ml.Log(level, msgToDisplay);
            }

            return returnCode;
        }
        #endregion Public Static Methods

        #region Private Static Methods

        // Logs a failed call to GetAreState and allows the UI to continue
        private static void FailedAreInitDueToCommTimeout(MethodLogging mLog, bool performVisualAreInitialization)
        {
            // Only logs a warning; the visual initialisation flag passed in does not change what
            // happens.
            mLog.Log(LogLevel.Warning, "Could not initialize ARE.  Communications with Protection service failed.");
        }

        // This is the completion handler used by GetAtRestEncrpytionInitState in InitializeAtRestEncryption.Go()
        // Sets '_getAreStateCompleted' event when called
        private static void GetAtRestEncryptionStatePostInitCompleted(MessageResponse messageResponse, EmptyMessage input, GetAtRestEncryptionStateOutput output, object userState)
        {
            // The callback gets no logging context, so it creates its own.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppStartup]", "ARE Init Completed");
            using (MethodLogging ml = new MethodLogging(loggingContext, "InitializeAtRestEncryption.GetAtRestEncryptionStatePostInitCompleted"))
            {
                // A failed message leaves the stored state unchanged and is only logged.
                if (messageResponse.MessageOutcome != MessageOutcome.Success)
                {
                    ml.Log(LogLevel.Warning, "Failure to get message response from GetAtRestEncryptionState call.", String.Format("MessageOutcome is {0}", messageResponse.MessageOutcome));
                }
                else
                {
                    // Only a successful message replaces the stored state that Go reads.
                    _GetAreStateOutput = output;
                }

                // Set on both paths, so Go resumes as soon as any reply is handled instead of
                // waiting out the timeout.
                _GetAreStateCompleted.Set();
            }
        }
        #endregion Private Static Methods

        /// <summary>
        /// Static and shared by every Go call; written only by the completion handler and cleared
        /// by Go before the second request.
        /// </summary>
        private static GetAtRestEncryptionStateOutput _GetAreStateOutput = null;
        /// <summary>
        /// Created unsignalled; reset by Go before each request and set by the completion handler.
        /// </summary>
        private static ManualResetEvent _GetAreStateCompleted = new ManualResetEvent(false);
    }
}
