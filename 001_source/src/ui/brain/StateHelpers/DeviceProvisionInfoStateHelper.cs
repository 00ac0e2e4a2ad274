/*
 * Builds the device provisioning details for the about box and sends them, along with an
 * about-modal request, to the brain. GetProvisionInfo wraps SetProvisionInfo, which reads the
 * device id, activation URL and client version from the protection service. It decides from a
 * configured URL whether website links may be shown and loads license terms from an RTF file in
 * the shared folder. A load failure sends a license-terms error message, and the provision message
 * is still sent afterwards.
 */
#region USING DIRECTIVES

using System;
using System.IO;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Messaging;
using Dalvabex.Client.Resources;
using ui.brain.Messages;
using ui.brain.ProtectionService;
using ui.brain.Brains;
using Dalvabex.Client.Infrastructure.Encryption;

#endregion

namespace ui.brain.StateHelpers
{
    public class DeviceProvisionInfoStateHelper
    {
        //Variables

        #region VARIABLES
        private BrainBase _brain;
        #endregion

        #region PROPERTIES
        protected IProtectionService _protectionService;

        #endregion

        //State helper methods
        #region STATE HELPER METHODS
        public DeviceProvisionInfoStateHelper(LoggingContext loggingContext, BrainBase brain, IProtectionService protectionService)
        {
            using var log = new MethodLogging(loggingContext, "DeviceProvisionInfoStateHelper.DeviceProvisionInfoStateHelper");

            try
            {
                _brain = brain;
                _protectionService = protectionService;
            }
            catch (Exception ex)
            {
                log.LogException(LogLevel.Critical, ex);
            }
        }

        public void GetProvisionInfo(LoggingContext loggingContext)
        {

            using var log = new MethodLogging(loggingContext, "DeviceProvisionInfoStateHelper.GetProvisionInfo");

            try
            {
                SetProvisionInfo(loggingContext);
            }
            catch (Exception ex)
            {
                // Errors that escape SetProvisionInfo's own handler are logged here and not
                // rethrown.
                log.LogException(LogLevel.Error, "Exception while trying to set about box configuration", ex);
            }

        }

        private void SetProvisionInfo( LoggingContext loggingContext)
        {
            using var log = new MethodLogging(loggingContext, "DeviceProvisionInfoStateHelper.SetProvisionInfo");
            var filePath = Path.Combine(DalvabexClient.Folders.SharedFolder, "End User License Agreement.rtf");

            DeviceHasBeenProvisioned deviceHasBeenProvisioned = null;
            // Website links are allowed only when the UI URL resource parses as an absolute http
            // or https URI. A relative string or any other scheme gives false.
            bool showVisitWebSiteLinks = Uri.TryCreate(ResourceHelper.GetResourceString(StringNames.DalvabexUIUrl), UriKind.Absolute, out Uri uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            try
            {
                deviceHasBeenProvisioned = new DeviceHasBeenProvisioned(
                    _protectionService.DeviceHasBeenProvisionedOutput.DeviceId.ToString(),
                    _protectionService.DeviceHasBeenProvisionedOutput.LastActivationUrl,
                    _protectionService.DeviceHasBeenProvisionedOutput.ClientVersion,
                    ResourceHelper.GetResourceString(StringNames.DalvabexWebsiteUrl));
                deviceHasBeenProvisioned.ShowVisitWebsiteButton = showVisitWebSiteLinks;

                // A missing license file counts as an error. The terms are set to empty, then the
                // thrown exception lands in the catch below, which logs a second time and sends
                // the license error message.
                if (File.Exists(filePath))
                {
                    deviceHasBeenProvisioned.ViewLicenseTerms = File.ReadAllText(filePath);
                }
                else
                {
                    deviceHasBeenProvisioned.ViewLicenseTerms = string.Empty;

                    log.Log(LogLevel.Warning, "Unexpected exception loading 'End User License Agreement.rtf' file: File not found", "Path: " + filePath);
                    throw new ApplicationException("'End User License Agreement.rtf' file not found at location: " + filePath);
                }
            }
            catch (Exception e)
            {
                log.LogException(LogLevel.Warning, "Unexpected exception loading: ", e);
                _brain.InvokeAction(loggingContext, new LicenseTermsMessageError("AboutBox_LicenseTerms_ErrorMessage"));
            }

            // Sent on every path, after any error message. If building the provision object threw,
            // the variable is still null here.
            _brain.InvokeAction(loggingContext, new SetDeviceProvisionMessage(deviceHasBeenProvisioned));
        }

        public void ShowAboutModal( LoggingContext loggingContext )
        {
            using var log = new MethodLogging(loggingContext, "DeviceProvisionInfoStateHelper.SetAboutMenuInfo");

            _brain.InvokeAction(loggingContext, new OpenAboutModal());

        }

        #endregion
    }
}
