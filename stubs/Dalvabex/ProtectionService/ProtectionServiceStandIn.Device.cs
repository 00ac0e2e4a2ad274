// Stand-in for the maker's protection service (a separate program), not this product's code: the device's
// provisioning, its activation against the activation servers and codes of the state, and at-rest encryption set-up.
using System;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.DeviceActivation;
using Dalvabex.Client.Infrastructure.VaultDeviceServiceReference;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public partial class ProtectionServiceStandIn
    {
        private static readonly string[] AtRestEncryptionStatesNeedingInit = { "NeedsInit", "NeedsMigration", "NotConfigured", "IncorrectInstallationApplicationPath" };

        private JObject Section(string name)
        {
            if (!(_state[name] is JObject))
            {
                _state[name] = new JObject();
            }
            return (JObject)_state[name];
        }

        private DeviceHasBeenProvisionedOutput DeviceHasBeenProvisioned(DeviceHasBeenProvisionedInput input)
        {
            JObject device = Section("device");
            ActivationConfiguration activationConfiguration = (device["activationConfiguration"] ?? new JObject()).ToObject<ActivationConfiguration>();
            return new DeviceHasBeenProvisionedOutput(activationConfiguration, ActivationReturnCodes.Success, (bool?)device["provisioned"] ?? false)
            {
                DeviceId = (Guid?)device["deviceId"] ?? Guid.Empty,
                LastActivationUrl = (string)device["lastActivationUrl"] ?? string.Empty,
                ClientVersion = (string)device["clientVersion"] ?? string.Empty
            };
        }

        /// <summary>The activation code entry of the state for the identity's server and code; an error code when there is none.</summary>
        private ActivationReturnCodes FindActivationCode(ActivationIdentity identity, out JObject code)
        {
            JObject activation = Section("activation");
            code = null;
            string url = (identity.ActivationUrl ?? string.Empty).Trim().TrimEnd('/');
            bool serverKnown = (activation["servers"] as JArray ?? new JArray()).Any(s => string.Equals(((string)s ?? string.Empty).TrimEnd('/'), url, StringComparison.OrdinalIgnoreCase));
            if (!serverKnown)
            {
                return ActivationReturnCodes.NoConnectionToActivationServer;
            }
            code = (activation["codes"] as JObject ?? new JObject()).Properties()
                .Where(p => string.Equals(p.Name, (identity.ActivationCode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value as JObject).FirstOrDefault();
            return code == null ? ActivationReturnCodes.AuthenticationFailed : ActivationReturnCodes.Success;
        }

        private ActivationInformation GetActivationInformation(ActivationIdentity identity)
        {
            JObject code;
            ActivationReturnCodes result = FindActivationCode(identity, out code);
            DatabaseDeviceStatus status = code == null ? DatabaseDeviceStatus.DEVNEW : code["deviceStatus"].ToObject<DatabaseDeviceStatus>();
            ActivationEscrowMethod escrowMethod = code != null && code["passphrase"] != null ? ActivationEscrowMethod.ESCROW_PASSPHRASE : ActivationEscrowMethod.ESCROW_NONE;
            return new ActivationInformation(status, escrowMethod, result, (string)code?["publicKey"] ?? string.Empty, null, false, null);
        }

        private ActivationOutcome ActivateDevice(ActivationInput input)
        {
            JObject code;
            ActivationReturnCodes result = FindActivationCode(input.ActivationIdentity, out code);
            if (result != ActivationReturnCodes.Success)
            {
                return new ActivationOutcome(result);
            }
            DatabaseDeviceStatus status = code["deviceStatus"].ToObject<DatabaseDeviceStatus>();
            if (status != DatabaseDeviceStatus.DEVNEW && status != DatabaseDeviceStatus.DEVRESET)
            {
                return new ActivationOutcome(ActivationReturnCodes.NotInNewNorResetState);
            }
            if (status == DatabaseDeviceStatus.DEVRESET && (string)code["passphrase"] != (input.Passphrase ?? string.Empty))
            {
                return new ActivationOutcome(ActivationReturnCodes.PassphraseMismatch);
            }
            if (status == DatabaseDeviceStatus.DEVNEW && !string.IsNullOrEmpty(input.Passphrase))
            {
                code["passphrase"] = input.Passphrase;
            }
            code["deviceStatus"] = DatabaseDeviceStatus.ACTIVATED.ToString();

            JObject device = Section("device");
            device["provisioned"] = true;
            device["lastActivationUrl"] = input.ActivationIdentity.ActivationUrl;
            if (((Guid?)device["deviceId"] ?? Guid.Empty) == Guid.Empty)
            {
                device["deviceId"] = Guid.NewGuid().ToString();
                Raise(ServiceNotification.DeviceId, null);
            }
            SetStatus("device.state", LocalDeviceState.ADSActivated.ToString());
            return new ActivationOutcome(ActivationReturnCodes.Success);
        }

        private GetAtRestEncryptionStateOutput GetAtRestEncryptionInitState(EmptyMessage input)
        {
            return Section("atRestEncryption").ToObject<GetAtRestEncryptionStateOutput>();
        }

        /// <summary>
        /// Sets up at-rest encryption when the state needs it: the state then becomes the file's "afterInitialize"
        /// (by default CompletedPreviously with AtRestEncryptionSucceeded, the state the client reads as success).
        /// </summary>
        private SimpleStringMessage InitializeEncryption(GetAtRestEncryptionStateOutput currentState)
        {
            JObject atRestEncryption = Section("atRestEncryption");
            string initState = (string)atRestEncryption["initState"] ?? "NeedsInit";
            if (!AtRestEncryptionStatesNeedingInit.Contains(initState))
            {
                return new SimpleStringMessage(false, "At-rest encryption needs no set-up: " + initState);
            }
            JObject after = atRestEncryption["afterInitialize"] as JObject ?? new JObject { { "initState", "CompletedPreviously" }, { "failureReason", "AtRestEncryptionSucceeded" } };
            atRestEncryption["initState"] = after["initState"];
            atRestEncryption["failureReason"] = after["failureReason"];
            return new SimpleStringMessage(true, "At-rest encryption set up: " + after["initState"]);
        }
    }
}
