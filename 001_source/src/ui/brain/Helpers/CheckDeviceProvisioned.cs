/*
 * Asks the protection service whether this device has been provisioned and turns its asynchronous
 * reply into a blocking answer. Go clears a shared static result, resets a shared event, sends the
 * request with DeviceHasBeenProvisionedCompletedHandler as its callback, and then waits up to the
 * configured IPC timeout. The handler stores the reply only when messaging succeeded, and it sets
 * the event on every path. Go then turns the stored reply into Provisioned, NotProvisioned or
 * Unknown. On success it also records the device id on DalvabexApplication.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Messaging;
using System;
using System.Text;
using System.Threading;
using ui.brain;
using ui.brain.Helpers;
using ui.brain.ProtectionService;

namespace ui.brain.Helpers
{
    public static class CheckDeviceProvisioned
    {
        #region Private
        /// <summary>
        /// Written by the completion handler and read by Go after the wait; it stays null when the
        /// call failed or no reply arrived in time.
        /// </summary>
        private static DeviceHasBeenProvisionedOutput _deviceHasBeenProvisionedOutput;
        /// <summary>
        /// Created unsignalled; Go resets it before each request and the handler sets it once the
        /// reply has been handled.
        /// </summary>
        private static ManualResetEvent _hasBeenProvisionedCallCompleted = new ManualResetEvent(false);
                
        #endregion Private

        #region Public Static Methods

        public static HasBeenProvisionedOutcome Go(LoggingContext loggingContext, ProtectionService.IProtectionService protectionService, out DeviceHasBeenProvisionedOutput deviceHasBeenProvisionedOutput)
        {
            using (MethodLogging ml = new MethodLogging(loggingContext, "CheckDeviceProvisioned.HasDeviceBeenProvisioned"))
            {
                deviceHasBeenProvisionedOutput = null;

                try
                {
                    // Only the IPC timeout is used from these settings; a new ClientPolicySetting
                    // is passed as the value to fall back on.
                    ClientPolicySetting clientPolicySettings = DalvabexConfiguration.GetConfiguration<ClientPolicySetting>("ClientSettings", "ClientPolicySettings", new ClientPolicySetting());

                    DeviceHasBeenProvisionedInput input = new DeviceHasBeenProvisionedInput(false);

                    // Both are cleared before the request goes out, so a result or signal left by
                    // an earlier call cannot be mistaken for this call's reply.
                    _deviceHasBeenProvisionedOutput = null;
                    _hasBeenProvisionedCallCompleted.Reset();
                    protectionService.DeviceHasBeenProvisioned(loggingContext, input, DeviceHasBeenProvisionedCompletedHandler, null);
                    // The timeout is given in seconds and converted to milliseconds, so 30 becomes
                    // a wait of 30000 ms. The wait's return value is ignored: a timeout shows up
                    // afterwards as a null result.
                    _hasBeenProvisionedCallCompleted.WaitOne(clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000);

                    deviceHasBeenProvisionedOutput = _deviceHasBeenProvisionedOutput;

                    // A reply is trusted only when its ActivationReturnCodes is Success. A
                    // non-null reply with any other code falls through to Unknown without a log
                    // entry.
                    if ((deviceHasBeenProvisionedOutput != null) &&
                        (deviceHasBeenProvisionedOutput.ActivationReturnCodes == ActivationReturnCodes.Success))
                    {
                        // The device id is stored only on this success path, before deciding
                        // between Provisioned and NotProvisioned.
                        DalvabexApplication.DeviceId = deviceHasBeenProvisionedOutput.DeviceId;
                        return deviceHasBeenProvisionedOutput.DeviceHasBeenProvisioned ? HasBeenProvisionedOutcome.Provisioned : HasBeenProvisionedOutcome.NotProvisioned;
                    }
                    else if (_deviceHasBeenProvisionedOutput == null)
                    {
                        // A null result covers both a timeout and a failed messaging outcome,
                        // because the handler stores null in both of those cases.
                        ml.Log(LogLevel.Error, "Outcome from call to DeviceHasBeenProvisioned is null, which indicates either a timeout or messaging failure.");
                    }
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Error, "Exception trying to determine if the device has been provisioned", ex);
                }

                // Reached on a timeout, a messaging failure, a non-success return code or an
                // exception.
                return HasBeenProvisionedOutcome.Unknown;
            }
        }
        /// <summary>
        /// Callback for the request sent in Go; it passes its result back only through the static
        /// field and the event.
        /// </summary>
        private static void DeviceHasBeenProvisionedCompletedHandler(
            MessageResponse messageResponse,
            DeviceHasBeenProvisionedInput input,
            DeviceHasBeenProvisionedOutput outcome,
            object userState)
        {
            // The callback receives no logging context, so it builds its own for this method's log
            // entries.
            LoggingContext dummyLoggingContext = new LoggingContext(true, "[HybridAppStartup]", "Device Has Been Provisioned Completed Handler");

            using (MethodLogging ml = new MethodLogging(dummyLoggingContext, "CheckDeviceProvisioned.DeviceHasBeenProvisionedCompletedHandler"))
            {
                try
                {
                    if (messageResponse.MessageOutcome == MessageOutcome.Success)
                    {
                        // On a successful message the outcome is stored as received, and Go
                        // performs the null and return-code checks itself.
                        _deviceHasBeenProvisionedOutput = outcome;
                    }
                    else
                    {
                        // On failure the result is forced to null, so Go takes its
                        // timeout-or-failure path even if an outcome object was supplied.
                        _deviceHasBeenProvisionedOutput = null;

                        StringBuilder logInfo = new StringBuilder();
                        logInfo.AppendLine("MessageResponse.MessageOutcome is " + messageResponse.MessageOutcome.ToString());
                        logInfo.AppendLine("MessageResponse.ErrorCode is " + messageResponse.ErrorCode.ToString());
                        logInfo.AppendLine("MessageResponse.Informationn is " + messageResponse.Information.ToString());
                        // The outcome may be null on failure, so its return code is logged only
                        // when it exists.
                        if (outcome != null)
                        {
                            logInfo.AppendLine("Output.ActivationReturnCode is " + outcome.ActivationReturnCodes.ToString());
                        }
                        else
                        {
                            logInfo.AppendLine("Output from call was null.");
                        }

                        ml.Log(LogLevel.Error, "Failure in DeviceHasBeenProvisioned messaging call", logInfo.ToString());
                    }
                    // Signalling only after the field is written means Go never reads the result
                    // before the handler has stored it.
                    _hasBeenProvisionedCallCompleted.Set();
                }
                catch (Exception ex)
                {
                    ml.LogException(LogLevel.Error, "Exception handling the completion of a DeviceHasBeenProvisioned call.", ex);
                    // Setting the event here as well keeps Go from waiting out the full timeout
                    // when the handler throws.
                    _deviceHasBeenProvisionedOutput = null;
                    _hasBeenProvisionedCallCompleted.Set();
                }
            }
        }

        #endregion Public Static Methods
    }
}
