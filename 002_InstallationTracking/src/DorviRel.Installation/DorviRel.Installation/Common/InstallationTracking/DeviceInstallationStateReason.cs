/*
 * Numeric reason codes that qualify an installation state, grouped by range: hundreds for
 * pre-install, install and DJO_ steps, thousands for activation, 2000 for an unexpected activation
 * error and 3000s for reset. InstallationTracker sends the number itself as ReasonCode, so each
 * member's meaning is fixed by its number, not its name.
 */
using System;

namespace Dalvabex.Common.Infrastructure.InstallationTracking
{
	/// <summary>
	/// Backed by short, so every code must fit within -32768 to 32767. Renumbering an existing
	/// member changes which reason a logged ReasonCode refers to.
	/// </summary>
	[Serializable]
	public enum DeviceInstallationStateReason : short
	{
		/// <summary>
		/// Zero is the default for an unset value and is what SubmitInstallationActivatedLog
		/// reports for a successful activation.
		/// </summary>
		NoReason =		                                                0,
		/// <summary>
		/// 100 to 103: requirement checks that fail before installation starts.
		/// </summary>
		PreInstall_OperatingSystemRequirementNotMet =					100,
		PreInstall_MemoryRequirementNotMet =							101,
        PreInstall_DotNetFrameworkRequirementNotMet =					102,
		PreInstall_PrivilegedUserRequirementNotMet =					103,
		
		/// <summary>
		/// 200 to 216: problems raised while installing, most of them naming the service account or
		/// service user.
		/// </summary>
		Installing_PreviousUninstallHadIssues =							200,
		Installing_ServiceAccountCheckingException =					201,
		Installing_AREInitializedException =							202,
		Installing_SettingLocalServiceAccountException =				203,
		Installing_SettingLocalServiceAccountPasswordException =		204,
		Installing_ConfiguringActivityCenterException =					205,
		Installing_ActivityCenterNotificationException =				206,
		Installing_SettingServiceAccountPriviliges =					207,
        Installing_GPORestrictionOfLocalServiceUsersDetected =          208,
        Installing_GPORestrictionOfLocalServiceUsersDetected2 =         209,
        Installing_ServiceUserConfigurationError =                      210,
        Installing_LocalSystemChangeDueToGOPRestrictionFailed =         211,
        Installing_LocalServiceConfigurationChangeDueToGOPRestrictionFailed = 212,
        Installing_GPORestrictionOfLocalServiceUsersDetected3 =               213,
        Installing_ChangingToRunAsLocalSystemFailed =                   214,
        Installing_CouldNotRunAsAdminUser =                             215, 
        /// <summary>
        /// Has no stage prefix but takes the next number in the 200 block.
        /// </summary>
        RightSettingFailure =                                           216,

        /// <summary>
        /// 300 to 308: codes with the DJO_ prefix, kept in their own hundred.
        /// </summary>
        DJO_WorkingDirectoryCleanupFailed =                             300,
        DJO_CheckForFailureWhilePerfomingAction =                       301,
        DJO_ProcessFailureNoUpgrade =                                   302,
        DJO_ProcessFailure =                                            303,
        DJO_ProcessFailureIgnoreIdentityForSecurity =                   304,
        DJO_ChangeServiceUserFailure =                                  305,
        DJO_SetServiceUserPasswordFailure =                             306,
        DJO_UnknownAgentError =                                         307,
        DJO_ProcessBackupMonitoringFailed =                             308,

		/// <summary>
		/// 1001 to 1003: activation inputs that are missing or not supported.
		/// </summary>
		Activation_NoInstallationIdSupplied =                           1001,
		Activation_NoVaultUrlSupplied =                                 1002,
		/// <summary>
		/// Both names share 1002, so a received ReasonCode of 1002 cannot tell them apart, and
		/// Enum.ToString on that value yields only one of the two names.
		/// </summary>
		Activation_NoActivationCodeOrCompayIdSupplied = 				1002, //Note the repeat value of 1002
        Activation_NotSupported_SilentActivationRequiresAPassphrase =       1003,

		/// <summary>
		/// 1010 to 1012: the vault could not be reached or would not process the request.
		/// </summary>
		Activation_VaultUnreachable =                                   1010,
		Activation_VaultUnreachable_BadUrl =                            1011,
		Activation_VaultReturnedUnableToProcessRequest =                1012,

		/// <summary>
		/// 1020 to 1047: conditions named after what the vault reported back, such as escrow data,
		/// public key, passphrase and activation code checks. Only 1048 and 1049 remain free before
		/// the generic codes at 1050.
		/// </summary>
		Activation_Vault_ReturnedUnknownErrorCode = 					1020,
		Activation_Vault_ReturnedBadClientVersion =						1021,
		Activation_Vault_CouldNotUpdateDeviceStatusToActivated = 		1022,
		Activation_Vault_CouldNotUpdateOrInsertDeviceToken =			1023,
		Activation_Vault_CreatedDeviceAlreadyHasEscrowData =			1024,
		Activation_Vault_DeviceNotInCreatedOrResetState =				1025,
		Activation_Vault_EscrowDataAlreadyInDbForDeviceInCreatedState = 1026,
		Activation_Vault_EscrowDataIsTooLarge =							1027,
		Activation_Vault_GeneralExceptionInStoredProcedure =			1028,
		Activation_Vault_GeneralExceptionInWebServiceCode =				1029,
		Activation_Vault_InvalidInputNoSuchDevice =						1030,
		Activation_Vault_MultipleEscrowDataForThisDevice =				1031,
		Activation_Vault_MultiplePublicKeysOnCompany =					1032,
		Activation_Vault_NoEscrowDataForDeviceInResetState =			1033,
		Activation_Vault_NoEscrowDataSuppliedForDeviceInCreatedState =	1034,
		Activation_Vault_NoEscrowDataToReturn =							1035,
		Activation_Vault_NoPublicKeyMatches =							1036,
		Activation_Vault_PassphraseEncryptionFailure =					1037,
		Activation_Vault_ResetDeviceContainsNoEscrowData =				1038,
		Activation_Vault_WebServiceException =							1039,
        Activation_Vault_MultiplePublicKeyMatchesOnPartner =            1040,
        Activation_Vault_PassphraseDoesNotMatch =                       1041,
        Activation_Vault_ActivationCodeIsInvalid =                      1042,
        Activation_Vault_ActivationCodeHasAlreadyBeenUsed =             1043,
        Activation_Vault_InvalidInputTooManyDevicesMatchDeviceName = 1044,
        Activation_Vault_InvalidInputADeviceThatMatchesDeviceNameIsInResetState = 1045,
        Activation_Vault_DeviceCannotBeCreatedForCACBecauseNoCompanyUserAssigned = 1046,
        Activation_Vault_VaultLicenseDoesNotAllowAnyMoreDevicesToBeCreated = 1047,

		/// <summary>
		/// 1050 and 1051: catch-all failures for getting activation information and for activating
		/// the device.
		/// </summary>
		Activation_GetActivationInformation_GenericFail =               1050,

		Activation_ActivateDevice_GenericFail =									1051,

		/// <summary>
		/// 1060 to 1062: failures inside the device activation step itself.
		/// </summary>
		Activation_ActivateDevice_PassphraseEncryptionFailure =					1060,
		Activation_ActivateDevice_UnableToUpdateProvisionedConfiguration =		1061,
		Activation_ActivateDevice_UnableToUpdateProvisionedConfiguration_CouldNotUpdateDeviceStatusToActivated = 1062,
		
		/// <summary>
		/// 1120 to 1125: the activation code was missing, malformed, unknown, or could not be used
		/// for this device.
		/// </summary>
		Activation_InvalidActivationCode_NoneProvided =							1120,
		Activation_InvalidActivationCode_BadFormat =							1121,
		Activation_InvalidActivationCode_DoesNotExistInVault =					1122,
		Activation_InvalidActivationCode_DeviceInInvalidStateForActivation =	1123,
		Activation_InvalidActivationCode_CAC_HasBeenDeleted =					1124,
		Activation_InvalidActivationCode_CAC_OK_ButDeviceNotMatchedOnName =     1125,

        /// <summary>
        /// 1200 to 1204: activation is blocked or waiting on the user's email or company
        /// membership.
        /// </summary>
        Activation_UserCannotBeCreatedBecauseEmailAccountExistsAlreadyButInADifferentCompanyToTheCAC = 1200,
        Activation_ActivationRequiresTheUserInformationToProceed =              1201,
        Activation_ActivationRequiresTheUserToBeAddedToTheCompanyInOrderToProceed = 1202,
        Activation_ActivationWaitingBecauseTheUserEmailIsOnAnExclusionList =        1203,
        Activation_ActivationCannotProceedBecauseEmailIsMalformed =                 1204,

		Activation_Unexpected_Error =                                   2000,

		/// <summary>
		/// 3000 and 3001: passphrase problems during a reset.
		/// </summary>
		Reset_PassphraseDoesNotMatch =                                  3000,
		Reset_PassphraseHasExpired =                                    3001
		
	}
}
