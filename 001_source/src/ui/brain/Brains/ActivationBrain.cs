/*
 * Runs the device activation flow behind the hybrid UI and passes each step's result to the front
 * end as messages through BrainPuppet. When the UI reports ready it sends the configured URL and
 * code to the front end, and in silent mode it also starts activation with them straight away.
 * HandleSendActivationInfo normalizes the URL and code, keeps them in fields and asks the
 * protection service for activation information. The completion callback stores that information
 * and then activates at once, asks the front end for a passphrase, or reports an error.
 * ActivateDevice sends the code, URL and activation information stored by those earlier steps.
 */
namespace ui.brain.Brains
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;
    using ui.brain.Messages;
    using Dalvabex.Client.Infrastructure.VaultDeviceServiceReference;
    using Dalvabex.Common.Infrastructure;
    using Newtonsoft.Json.Linq;
    using Dalvabex.Client.Infrastructure.DeviceActivation;

    /// <summary>
    /// Exposes the class and its public members to COM interop.
    /// </summary>
    [ComVisible(true)]
    public class ActivationBrain : BrainBase, IBrain
    {
        #region Private Variables

        /// <summary>
        /// Set once in the constructor. When true, Page opens the progress route and
        /// SendAutoConfigMessage starts activation with no user input. A failed information request
        /// that has both a configured URL and a company id is then not reported to the front end.
        /// </summary>
        private bool _isSilent;

        /// <summary>
        /// Set only by SendActivationInfoErrorMessage and never cleared here. Once it is true,
        /// every later auto-config message reports UrlSetInAutoConfig as false, and the silent
        /// auto-start branch is skipped.
        /// </summary>
        private bool _hasActivationError;

        private ActivationConfiguration _activationConfiguration;

        /// <summary>
        /// Stored by GetActivationInformationCompleted on success. Its escrow method may be
        /// overwritten before activation, ActivateDevice sends it, and both result messages read
        /// its DatabaseDeviceStatus to set IsReactivation.
        /// </summary>
        private Dalvabex.API.ActivationInformation _activationInformation;

        private string _url;

        /// <summary>
        /// The trimmed activation code from the latest HandleSendActivationInfo call, reused by
        /// ActivateDevice to build its identity.
        /// </summary>
        private string _code;

        #endregion Private Variables

        #region Constructor
        public ActivationBrain(LoggingContext loggingContext, ui.brain.ProtectionService.IProtectionService protectionService, BrainApplicationContext brainApplicationContext, ActivationConfiguration activationConfiguration, bool isSilent)
            : base(loggingContext, protectionService, brainApplicationContext)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ActivationBrain.ActivationBrain"))
            {
                try
                {
                    this._activationConfiguration = activationConfiguration;
                    this._isSilent = isSilent;
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                }
            }
        }

        #endregion Constructor

        #region Properties
        /// <summary>
        /// Both routes carry the current ApplicationLang as the lang query value. Silent mode goes
        /// straight to the progress view instead of the welcome view.
        /// </summary>
        public override string Page
        {
            get
            {
                if (this._isSilent)
                {
                    return "index.html#/activation/progress?lang=" + this.ApplicationLang;
                }

                return "index.html#/activation/welcome?lang=" + this.ApplicationLang;
            }
        }
        #endregion Properties

        /// <summary>
        /// Called when the UI becomes ready and again from SendActivationInfoErrorMessage. It tells
        /// the front end the configured code and URL, and in silent mode it may also start the
        /// activation request.
        /// </summary>
        private void SendAutoConfigMessage(LoggingContext loggingContext)
        {
            SetActivationAutoConfigMessage autoConfigMessage = new SetActivationAutoConfigMessage();
            autoConfigMessage.ActivationCode = _activationConfiguration.ActivationCode;
            // True only when a URL was configured. An earlier activation info error forces it back
            // to false below, even though ActivationUrl is still sent.
            autoConfigMessage.UrlSetInAutoConfig = !string.IsNullOrEmpty(_activationConfiguration.ActivationUrl);


            autoConfigMessage.ActivationUrl = this._activationConfiguration.ActivationUrl;
            if (this._hasActivationError)
            {
                autoConfigMessage.UrlSetInAutoConfig = false;
            }

            // If auto-configuration is successful and activation is done in silent mode, we can proceed to activation
            if (this._isSilent && !this._hasActivationError)
            {
                // Builds the same "url" and "code" shape the UI sends, so the silent path goes
                // through the normal HandleSendActivationInfo handling. Because
                // SendActivationInfoErrorMessage sets _hasActivationError before calling this
                // method again, that nested call skips this branch and cannot start the request a
                // second time.
                JObject json = new JObject();
                json["url"] = this._activationConfiguration.ActivationUrl;
                json["code"] = this._activationConfiguration.ActivationCode;
                this.HandleSendActivationInfo(loggingContext, json);
            }

            // The front end gets the auto-config message after any silent activation request has
            // been issued.
            this.InvokeAction(loggingContext, autoConfigMessage);
        }

        /// <summary>
        /// Handle activation welcome screen loaded from UI
        /// </summary>
        /// <param name="loggingContext"> Logging Context </param>
        public override void HandleSetUiReady(LoggingContext loggingContext)
        {
            // Base handling runs first. The auto-config message follows, and any exception from it
            // is logged as Critical instead of being thrown.
            base.HandleSetUiReady(loggingContext);
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ActivationBrain.HandleSetUiReady"))
            {
                try
                {
                    this.SendAutoConfigMessage(loggingContext);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Critical, ex);
                }
            }
        }

        /// <summary>
        /// Reached from the front end, or from SendAutoConfigMessage in silent mode. It only starts
        /// the information request, and the result arrives in GetActivationInformationCompleted.
        /// </summary>
        public override void HandleSendActivationInfo(LoggingContext loggingContext, JObject data)
        {
            base.HandleSendActivationInfo(loggingContext, data);
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ActivationBrain.HandleSendActivationInfo"))
            {
                try
                {
                    // If the "url" key is missing, the indexer returns null and ToString throws,
                    // which the catch below logs. A blank or whitespace-only value falls back to
                    // the configured URL.
                    if (!string.IsNullOrEmpty(data["url"].ToString().Trim()))
                    {
                        this._url = data["url"].ToString().Trim();
                    }
                    else
                    {
                        this._url = this._activationConfiguration.ActivationUrl;
                    }

                    // Unlike the URL, the code has no fallback. A missing "code" key throws and is
                    // logged by the catch below.
                    this._code = data["code"].ToString().Trim();

                    StringBuilder urlWithProtocol = new StringBuilder();
                    // If both the UI value and the configured URL are empty, _url stays empty and
                    // is still sent in the identity.
                    if (!string.IsNullOrEmpty(this._url))
                    {
                        if (!_url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                        {
                            urlWithProtocol.Append("https://");
                        }

                        urlWithProtocol.Append(this._url);
                        this._url = urlWithProtocol.ToString();
                    }

                    // The identity combines the configured company id, the short machine name, the
                    // trimmed code and the normalized URL. GetActivationInformationCompleted
                    // receives the result, with a null user state.
                    Dalvabex.API.ActivationIdentity activationIdentity = new Dalvabex.API.ActivationIdentity(this._activationConfiguration.CompanyId, Dalvabex.Common.Infrastructure.OSInfo.ShortMachineName, this._code, this._url);
                    this._protectionService.GetActivationInformation(loggingContext, activationIdentity, this.GetActivationInformationCompleted, null);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Error retrieving activation info.", ex);
                }
            }
        }

        /// <summary>
        /// The protection service calls this method, not a UI handler, so it builds its own logging
        /// context. Unlike the other handlers, its body has no try/catch.
        /// </summary>
        private void GetActivationInformationCompleted(Dalvabex.API.MessageResponse messageResponse, Dalvabex.API.ActivationIdentity activationIdentity, Dalvabex.API.ActivationInformation activationInformation, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "ActivationBrain.GetActivationInformationCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ActivationBrain.GetActivationInformationCompleted"))
            {
                // On a messaging failure the returned information may be null.
                // _activationInformation is not updated, and the error message falls back to the
                // bad-activation-code text unless a return code matches.
                if (messageResponse.MessageOutcome != Dalvabex.API.MessageOutcome.Success)
                {
                    this.SendActivationInfoErrorMessage(loggingContext, activationInformation);
                    return;
                }

                // The detailed dump is built only at Verbose level. Escrowed data is never written
                // out; only whether it is present is shown.
                if (methodLogging.MethodLogLevel == LogLevel.Verbose)
                {
                    // Log a detailed block of the activation information to the log if we are in detailed logging mode
                    StringBuilder detailedActivationInformation = new StringBuilder();
                    detailedActivationInformation.AppendLine("Return information from GetActivationInfo call.");
                    detailedActivationInformation.AppendLine("Error code = " + activationInformation.ActivationReturnCodes);
                    detailedActivationInformation.AppendLine("Current Device status = " + activationInformation.DatabaseDeviceStatus);
                    detailedActivationInformation.AppendLine("Escrow Method = " + activationInformation.ActivationEscrowMethod);
                    detailedActivationInformation.AppendLine("Escrow Data (only for reset) = " + (activationInformation.EscrowedData == null ? "<none>" : "<redacted>"));
                    detailedActivationInformation.AppendLine("Public Key = " + activationInformation.PublicKey);
                    methodLogging.Log(LogLevel.Verbose, "Info returned from GetActivationInformation call", detailedActivationInformation.ToString());
                }

                // Save the _activationInformation object because it is needed later when activating the device
                this._activationInformation = activationInformation;

                if (activationInformation.ActivationReturnCodes == Dalvabex.API.ActivationReturnCodes.Success)
                {
                    SetActivationInfoResultMessage message = new SetActivationInfoResultMessage();

                    // For a new device, the escrow method is set on the stored object before any
                    // activation call, because ActivateDevice sends that same object.
                    if (this._activationInformation.DatabaseDeviceStatus == DatabaseDeviceStatus.DEVNEW)
                    {
                        if (this._activationConfiguration.PassphraseRequired)
                        {
                            this._activationInformation.ActivationEscrowMethod = ActivationEscrowMethod.ESCROW_PASSPHRASE;
                            message.ResultType = ActivationInfoResultType.CreatePassphrase;
                        }
                        else
                        {
                            this._activationInformation.ActivationEscrowMethod = ActivationEscrowMethod.ESCROW_NONE;
                            message.ResultType = ActivationInfoResultType.None;
                            // With no passphrase required, activation starts at once with an empty
                            // passphrase, before the front end receives the None result below.
                            this.ActivateDevice(loggingContext, string.Empty);
                        }
                    }
                    else if (this._activationInformation.DatabaseDeviceStatus == DatabaseDeviceStatus.DEVRESET)
                    {
                        // A reset device must enter its existing passphrase, which later arrives
                        // through HandleInitiateActivation. For any other status the message is
                        // sent with its default ResultType.
                        message.ResultType = ActivationInfoResultType.EnterPassphrase;
                    }

                    BrainPuppet.InvokeFrontEndAction(loggingContext, message);
                }
                else
                {
                    methodLogging.Log(LogLevel.Warning, "GetActivationInformation returned an error", "Error code is " + activationInformation.ActivationReturnCodes);

                    // In the case of silent activation a failure is hidden so that ther user does not see an activation falure dialog.
                    // If the policy is silent and there is no dynamic url then we will move to passhprase mode. The frontend will determine to do this.
                    // If there is a url or a company id in the manifest, then retrieving activation info is the only attempt to call the CC
                    // and we do not want to display an error.
                    if (this._isSilent && !string.IsNullOrEmpty(this._activationConfiguration.ActivationUrl) && this._activationConfiguration.CompanyId != Guid.Empty)
                    {
                        // If we get here, we have already left the UI in the expectation of silently activating the device
                        return;
                    }

                    // Reached when activation is not silent, or when silent mode lacks either a
                    // configured URL or a company id.
                    this.SendActivationInfoErrorMessage(loggingContext, activationInformation);
                }
            }
        }

        /// <summary>
        /// Sets the error flag first, so the auto-config message re-sent here reports
        /// UrlSetInAutoConfig as false and does not start silent activation again. It then sends
        /// the error result with a localization key chosen from the return code.
        /// </summary>
        private void SendActivationInfoErrorMessage(LoggingContext loggingContext, Dalvabex.API.ActivationInformation activationInformation)
        {
            this._hasActivationError = true;
            this.SendAutoConfigMessage(loggingContext);

            SetActivationInfoResultMessage errorMessage = new SetActivationInfoResultMessage();
            errorMessage.ResultType = ActivationInfoResultType.Error;
            if (activationInformation != null && activationInformation.ActivationReturnCodes == Dalvabex.API.ActivationReturnCodes.NoConnectionToActivationServer)
            {
                // A lost connection gets a different key when the URL came from configuration. For
                // example, with ActivationUrl set the key is the _AutoUrl variant.
                if (string.IsNullOrEmpty(this._activationConfiguration.ActivationUrl))
                {
                    errorMessage.ActivationInfoError = "Activation_GetActiveInfoError_NoConnection";
                }
                else
                {
                    errorMessage.ActivationInfoError = "Activation_GetActiveInfoError_NoConnection_AutoUrl";
                }
            }
            else if (activationInformation != null && activationInformation.ActivationReturnCodes == Dalvabex.API.ActivationReturnCodes.AuthenticationFailed)
            {
                errorMessage.ActivationInfoError = "Activation_GetActivationInfo_AuthenticationError";
            }
            else if (activationInformation != null && activationInformation.ActivationReturnCodes == Dalvabex.API.ActivationReturnCodes.PassphraseExpired)
            {
                errorMessage.ActivationInfoError = "Activation_GetActiveInfoError_PassphraseExpired";
            }
            else
            {
                // Also used when activationInformation is null or the code matches none of the
                // cases above.
                errorMessage.ActivationInfoError = "Activation_GetActiveInfoError_BadActivationCode";
            }

            BrainPuppet.InvokeFrontEndAction(loggingContext, errorMessage);
        }

        /// <summary>
        /// Builds a fresh identity from the same fields used for the information request, along
        /// with the stored activation information. The passphrase is empty on the no-escrow path.
        /// </summary>
        private void ActivateDevice(LoggingContext loggingContext, string passphrase)
        {
            Dalvabex.API.ActivationInput activationInput = new Dalvabex.API.ActivationInput(new Dalvabex.API.ActivationIdentity(this._activationConfiguration.CompanyId, Dalvabex.Common.Infrastructure.OSInfo.ShortMachineName, this._code, this._url), this._activationInformation, passphrase);
            this._protectionService.ActivateDevice(loggingContext, activationInput, this.ActivateDeviceCompleted, null);
        }

        /// <summary>
        /// Handle activation welcome screen loaded from UI
        /// </summary>
        /// <param name="loggingContext"> Logging Context </param>
        /// <param name="data"> Data received from javascript. </param>
        public override void HandleInitiateActivation(LoggingContext loggingContext, JObject data)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ActivationBrain.HandleInitiateActivation"))
            {
                try
                {
                    // A missing "passphrase" value becomes an empty string rather than an error.
                    string passphrase = ui.brain.Helpers.JsonParser.GetString(data, "passphrase", string.Empty);
                    this.ActivateDevice(loggingContext, passphrase);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Error while initiating activation.", ex);
                }
            }
        }
        /// <summary>
        /// The result arrives either as a messaging failure, which is reported with no outcome, or
        /// as an outcome whose return code selects between success and a specific failure.
        /// </summary>
        private void ActivateDeviceCompleted(Dalvabex.API.MessageResponse messageResponse, Dalvabex.API.ActivationInput activationInput, Dalvabex.API.ActivationOutcome activationOutcome, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "ActivationBrain.ActivateDeviceCompleted");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "ActivationForm.ActivateDeviceCompleted"))
            {
                try
                {
                    if (messageResponse.MessageOutcome != Dalvabex.API.MessageOutcome.Success)
                    {
                        // the SOAP messaging call to the CC failed, send a generic "couldn't call the management console" message
                        methodLogging.Log(LogLevel.Error, "Messaging Failure calling ActivateDevice", "MessageOutcome = " + messageResponse.MessageOutcome);
                        this.SendActivationFailureMessage(loggingContext, null);
                    }
                    else if (activationOutcome.ActivationReturnCodes == Dalvabex.API.ActivationReturnCodes.Success)
                    {
                        // the SOAP messaging call to the CC succeeded, but this doesn't mean that the device was fully activated
                        // in order to ensure that is not a passphrase mismatch or an expired license or something like that
                        // we return ActivationReturnCodes.Success from the call to ActivateDevice
                        methodLogging.Log(LogLevel.Info, "ActivateDevice completed successfully");
                        // IsReactivation is true only when the stored device status was DEVRESET,
                        // which is the case that required entering an existing passphrase.
                        SetActivateResultMessage message = new SetActivateResultMessage() { ActivateResult = ActivateResult.Success, IsReactivation = this._activationInformation.DatabaseDeviceStatus.Equals(DatabaseDeviceStatus.DEVRESET) };
                        BrainPuppet.InvokeFrontEndAction(loggingContext, message);
                    }
                    else
                    {
                        // The SOAP messaging call to the CC succeeded, but this doesn't mean that the device was fully activated
                        // The second failure scenario is that the device could not be activated, for example if the license had expired.
                        methodLogging.Log(LogLevel.Warning, "Error returned while trying to activate device", activationOutcome.ActivationReturnCodes.ToString());
                        this.SendActivationFailureMessage(loggingContext, activationOutcome);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Error while telling frontend about activation result.", ex);
                }
            }
        }

        /// <summary>
        /// A null outcome means the call itself failed and maps to the generic error. Otherwise the
        /// return code picks the key, and a lost connection reuses the information-stage
        /// no-connection key.
        /// </summary>
        private void SendActivationFailureMessage(LoggingContext loggingContext, Dalvabex.API.ActivationOutcome activationOutcome)
        {
            // IsReactivation is set the same way as on success, so the front end can word the
            // failure for a reset device.
            SetActivateResultMessage activateResultMessage = new SetActivateResultMessage() { ActivateResult = ActivateResult.Error, IsReactivation = this._activationInformation.DatabaseDeviceStatus.Equals(DatabaseDeviceStatus.DEVRESET) };
            if (activationOutcome == null)
            {
                activateResultMessage.Error = "Activation_FinishStageError_GenericError";
            }
            else
            {
                switch (activationOutcome.ActivationReturnCodes)
                {
                    case Dalvabex.API.ActivationReturnCodes.PassphraseMismatch:
                        activateResultMessage.Error = "Activation_FinishStageError_PassphraseMismatch";
                        break;
                    case Dalvabex.API.ActivationReturnCodes.NotInNewNorResetState:
                        activateResultMessage.Error = "Activation_FinishStageError_NotInCreatedOrResetState";
                        break;
                    case Dalvabex.API.ActivationReturnCodes.InvalidDevice:
                        activateResultMessage.Error = "Activation_FinishStageError_InvalidDevice";
                        break;
                    case Dalvabex.API.ActivationReturnCodes.BadClient:
                        activateResultMessage.Error = "Activation_FinishStageError_BadClient";
                        break;
                    case Dalvabex.API.ActivationReturnCodes.NoConnectionToActivationServer:
                        activateResultMessage.Error = "Activation_GetActiveInfoError_NoConnection";
                        break;
                    default:
                        activateResultMessage.Error = "Activation_FinishStageError_GeneralNonUserError";
                        break;
                }
            }

            BrainPuppet.InvokeFrontEndAction(loggingContext, activateResultMessage);
        }

        /// <summary>
        /// Is called when the user closes the app via the x mark or the cancel button
        /// </summary>
        /// <param name="loggingContext">Our logging context</param>
        public override void HandleCloseApp(LoggingContext loggingContext)
        {
            // The provisioning check runs only when StartClientPostActivate is set, because &&
            // short-circuits. A provisioned device restarts the application, and base close
            // handling runs in every case.
            Dalvabex.API.DeviceHasBeenProvisionedOutput output = null;
            if (this._activationConfiguration.StartClientPostActivate &&
                ui.brain.Helpers.CheckDeviceProvisioned.Go(loggingContext, this._protectionService, out output) == ui.brain.Helpers.HasBeenProvisionedOutcome.Provisioned)
            {
                BrainPuppet.RestartApplication(loggingContext);
            }

            base.HandleCloseApp(loggingContext);
        }
    }
}
