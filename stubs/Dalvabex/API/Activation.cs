// Stand-in for the maker's libraries Dalvabex.API, Dalvabex.Client.Infrastructure.DeviceActivation and
// Dalvabex.Client.Infrastructure.VaultDeviceServiceReference (not this product's code): device activation data.
using System;
using Dalvabex.Client.Infrastructure.DeviceActivation;
using Dalvabex.Client.Infrastructure.VaultDeviceServiceReference;

namespace Dalvabex.API
{
	public enum ActivationReturnCodes
	{
		Success = 0,
		NoConnectionToActivationServer,
		AuthenticationFailed,
		PassphraseExpired,
		PassphraseMismatch,
		NotInNewNorResetState,
		InvalidDevice,
		BadClient,
	}

	/// <summary>Who asks to be activated: company, machine, activation code and activation server URL.</summary>
	public class ActivationIdentity
	{
		public ActivationIdentity(Guid companyId, string machineName, string activationCode, string activationUrl)
		{
			CompanyId = companyId;
			MachineName = machineName;
			ActivationCode = activationCode;
			ActivationUrl = activationUrl;
		}

		public Guid CompanyId { get; set; }
		public string MachineName { get; set; }
		public string ActivationCode { get; set; }
		public string ActivationUrl { get; set; }
	}

	/// <summary>What the activation server knows of the device before it is activated.</summary>
	public class ActivationInformation
	{
		public ActivationInformation(DatabaseDeviceStatus databaseDeviceStatus, ActivationEscrowMethod activationEscrowMethod,
			ActivationReturnCodes activationReturnCodes, string publicKey, string escrowedData, bool passphraseAccepted, byte[] activationToken)
		{
			DatabaseDeviceStatus = databaseDeviceStatus;
			ActivationEscrowMethod = activationEscrowMethod;
			ActivationReturnCodes = activationReturnCodes;
			PublicKey = publicKey;
			EscrowedData = escrowedData;
		}

		public DatabaseDeviceStatus DatabaseDeviceStatus { get; set; }
		public ActivationEscrowMethod ActivationEscrowMethod { get; set; }
		public ActivationReturnCodes ActivationReturnCodes { get; set; }
		public string PublicKey { get; set; }
		public string EscrowedData { get; set; }
	}

	public class ActivationInput
	{
		public ActivationInput(ActivationIdentity activationIdentity, ActivationInformation activationInformation, string passphrase)
		{
			ActivationIdentity = activationIdentity;
			ActivationInformation = activationInformation;
			Passphrase = passphrase;
		}

		public ActivationIdentity ActivationIdentity { get; set; }
		public ActivationInformation ActivationInformation { get; set; }
		public string Passphrase { get; set; }
	}

	public class ActivationOutcome
	{
		public ActivationOutcome(ActivationReturnCodes activationReturnCodes)
		{
			ActivationReturnCodes = activationReturnCodes;
		}

		public ActivationReturnCodes ActivationReturnCodes { get; set; }
	}

	public class DeviceHasBeenProvisionedInput
	{
		public DeviceHasBeenProvisionedInput(bool refreshFromServer)
		{
		}

	}

	public class DeviceHasBeenProvisionedOutput
	{
		public DeviceHasBeenProvisionedOutput(ActivationConfiguration activationConfiguration, ActivationReturnCodes activationReturnCodes, bool deviceHasBeenProvisioned)
		{
			ActivationConfiguration = activationConfiguration;
			ActivationReturnCodes = activationReturnCodes;
			DeviceHasBeenProvisioned = deviceHasBeenProvisioned;
		}

		public ActivationConfiguration ActivationConfiguration { get; set; }
		public ActivationReturnCodes ActivationReturnCodes { get; set; }
		public bool DeviceHasBeenProvisioned { get; set; }
		public Guid DeviceId { get; set; }
		public string LastActivationUrl { get; set; }
		public string ClientVersion { get; set; }
	}
}

namespace Dalvabex.Client.Infrastructure.VaultDeviceServiceReference
{
	/// <summary>The device's state in the activation server's database.</summary>
	public enum DatabaseDeviceStatus
	{
		DEVNEW,
		DEVRESET,
		ACTIVATED,
	}

	/// <summary>How the device's key is escrowed.</summary>
	public enum ActivationEscrowMethod
	{
		ESCROW_NONE,
		ESCROW_PASSPHRASE,
		ENROLMENT_CODE,
	}
}

namespace Dalvabex.Client.Infrastructure.DeviceActivation
{
	/// <summary>How this device is to be activated (from the installation).</summary>
	public class ActivationConfiguration
	{
		public string ActivationCode { get; set; }
		public string ActivationUrl { get; set; }
		public Guid CompanyId { get; set; }
		public bool PassphraseRequired { get; set; }
		public bool Silent { get; set; }
		public bool StartClientPostActivate { get; set; } = true;
	}
}
