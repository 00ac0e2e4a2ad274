using System;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.ProtectionService;

namespace ui.brain
{
	public static class UIHelpers
	{
		/// <summary>
		/// A simple way to translate the reason for a failed at-rest encryption initialization
		/// into simple words that can be presented to the user.
		/// </summary>
		public static string FormatEncryptionInitFailureMessage(AtRestEncryptionInitFailureReason failureReason)
		{
			// The None case keeps this initial value, so no message text is produced for a
			// non-failure.
			string s = string.Empty;

			switch (failureReason)
			{
				case AtRestEncryptionInitFailureReason.None:
					break;
				// Unknown gets the incorrect-password message, not the unmapped-reason message
				// used by default.
				case AtRestEncryptionInitFailureReason.Unknown:
                                        s = ResourceHelper.GetResourceString(StringNames.Message_EncryptCurrentPasswordWasIncorrect); // "Unable to validate the password you supplied.  Please check that you entered it correctly and try again." 
					break;
                           case AtRestEncryptionInitFailureReason.PresentationLayerUiGenerationError:
                                        s = ResourceHelper.GetResourceString(StringNames.Message_EncryptPresentationUIGenerationError); // "Unable to initialize the at-rest data encryption interface.  Please contact your system administrator.";
                                        break;
				// Both load failures show the same message.
				case AtRestEncryptionInitFailureReason.NuiLoadFailure:
				case AtRestEncryptionInitFailureReason.SdkLoadFailure:
                                        s = ResourceHelper.GetResourceString(StringNames.Message_EncryptNuiInitializationFailed); // "The security subsystem was unable to initialize and your files cannot be secured.  Please contact your administrator and check the product logs.";
					break;
				case AtRestEncryptionInitFailureReason.InvalidPassword:
                                        s = ResourceHelper.GetResourceString(StringNames.Message_EncryptUnableToValidatePasswordQuestion); // "The password you supplied is not the desktop password.  Please enter the desktop password to utilize encryption on this device.";
					break;
				case AtRestEncryptionInitFailureReason.ConfigCantBeSaved:
                                        s = ResourceHelper.GetResourceString(StringNames.Message_EncryptSaveProblem); // "Unable to save your desktop password information.  Please try again.  If this problem continues, contact your system administrator.";
					break;

				// Covers every reason without its own case, including any added to the enum later.
				default:
                                        s = ResourceHelper.GetResourceString(StringNames.Message_EncryptUnmappedFailureReason); // "The requested encryption change could not be performed.";
					break;
			}

			return s;
		}

		// These are here so that the policy editor can control the use of the message policy on Hybrid Desktops (after successful registration)
        public static bool GetHybridPolicyMsgDismissed()
        {
            string category = "Policy";
            string configFile = "ClientLocalSettings";

            ClientLocalConfiguration clientLocalConfig = Dalvabex.Common.Infrastructure.DalvabexConfiguration.GetConfiguration(category, configFile, new ClientLocalConfiguration());
            return clientLocalConfig.HasDismissedHybridPolicyMessage;
        }

        /// <summary>
        /// Returns true when the stored value already matches or the update succeeds. Returns false
        /// for any failed update result or exception, after logging it.
        /// </summary>
        public static bool SetHybridPolicyMsgDismissed(LoggingContext logContext, bool hasBeenDismissed)
        {
                using (MethodLogging methodLogging = new MethodLogging(logContext, "UIHelpers.SetHybridPolicyMsgDismissed"))
                {
                        try
                        {
                                string category = "Policy";
                                string configFile = "ClientLocalSettings";

                                ClientLocalConfiguration clientLocalConfig = Dalvabex.Common.Infrastructure.DalvabexConfiguration.GetConfiguration(category, configFile, new ClientLocalConfiguration());
                                // Writes only when the value changes. An unchanged value returns
                                // true without touching the file.
                                if (clientLocalConfig.HasDismissedHybridPolicyMessage != hasBeenDismissed)
                                {
                                        clientLocalConfig.HasDismissedHybridPolicyMessage = hasBeenDismissed;
                                        ConfigurationUpdateResult updateResult = Dalvabex.Common.Infrastructure.Configuration.ConfigurationHelper.UpdateConfiguration(
                                                logContext,
                                                category,
                                                configFile,
                                                clientLocalConfig,
                                                true,
                                                Dalvabex.Common.Infrastructure.Configuration.ConfigurationHelper.LOCAL_SHARED_SETTINGS_LOGICAL_NAME,
                                                true);

                                        switch (updateResult)
                                        {
                                                // A write to either the per-user or the shared file
                                                // counts as success.
                                                case ConfigurationUpdateResult.LocalUserConfigFileUpdated:
                                                case ConfigurationUpdateResult.LocalSharedConfigFileUpdated:
                                                        // Checking the level first avoids building the
                                                        // detail string when verbose logging is off.
                                                        if (methodLogging.IsLogging(LogLevel.Verbose))
                                                        {
                                                                methodLogging.Log(LogLevel.Verbose, "Updated configuration", "Category: " + category + "\nPath: " + configFile);
                                                        }
                                                        break;

                                                case ConfigurationUpdateResult.LocalConfigCanNotBeWritten:
                                                case ConfigurationUpdateResult.LocalSecretsFileCanNotBeWritten:
                                                case ConfigurationUpdateResult.ErrorUpdatingConfigurationInLocalSecretsFile:
                                                        methodLogging.Log(LogLevel.Error, "Unable to save configuration to configuration file", "Update result: " + updateResult.ToString());
                                                        return false;

                                                // Undefined and any result not listed above are
                                                // treated as a failed save.
                                                case ConfigurationUpdateResult.Undefined:
                                                default:
                                                        methodLogging.Log(LogLevel.Error, "Unable to save configuration to configuration file", "Update result: " + updateResult.ToString());
                                                        return false;
                                        }
                                }
                        }
                        catch (Exception e)
                        {
                                methodLogging.LogException(LogLevel.Error, "Unable to set HybridPolicy dismissed configuration value", e);
                                return false;
                        }

                        // Reached both when no write was needed and after a successful update.
                        return true;
                }
        }

        /// <summary>
        /// A helper function that converts a  minutes since last complete backup value into the configuration's value
        /// 
        /// </summary>
        /// <param name="minutesSinceLastCompletebackup"></param>
        /// <returns>ProtectionStatusLevel</returns>
        public static ProtectionStatusLevel GetProtectionStatusLevelFromMinutes(long minutesSinceLastCompletebackup)
        {
                // Thresholds are read on every call, so configuration changes apply without a
                // restart.
                ClientUISettings settings = DalvabexConfiguration.GetConfiguration("UserInterface", "Settings", new ClientUISettings());
                ProtectionStatusLevel ret = ProtectionStatusLevel.Unknown;

                // A negative value yields Unknown rather than a status.
                if (minutesSinceLastCompletebackup < 0)
                {
                        return ret;
                }
                else if (minutesSinceLastCompletebackup <= settings.MinutesSinceLastCompleteBackupForCurrentStatus)
                {
                        ret = ProtectionStatusLevel.Current;
                }
                else if (minutesSinceLastCompletebackup <= settings.MinutesSinceLastCompleteBackupForModerateStatus)
                {
                        ret = ProtectionStatusLevel.Moderate;
                }
                else
                {
                        ret = ProtectionStatusLevel.High;
                }

                return ret;
        }
	}
}
