// Stand-in for the maker's protection service (a separate program), not this product's code: the user policy
// settings, the backup policies (EnterpriseBackup, PersonalBackup, kept as the XML the client (de)serialises) and the proxy.
using System;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Utilities;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public partial class ProtectionServiceStandIn
    {
        private JArray Settings()
        {
            if (!(_state["settings"] is JArray))
            {
                _state["settings"] = new JArray();
            }
            return (JArray)_state["settings"];
        }

        /// <summary>Answers every setting the service holds: its readers each pick theirs from the one list.</summary>
        private UserPolicySettingList GetUserPolicySettings(GetUserPolicySettingInput input)
        {
            return new UserPolicySettingList(Settings().ToObject<UserPolicySetting[]>());
        }

        private SimpleStringMessage SaveUserSettings(UserPolicySettingList list)
        {
            JArray settings = Settings();
            foreach (UserPolicySetting setting in list.UserPolicySettings ?? new UserPolicySetting[0])
            {
                JToken old = settings.FirstOrDefault(s => string.Equals((string)s["Name"], setting.Name, StringComparison.OrdinalIgnoreCase));
                old?.Remove();
                settings.Add(JToken.FromObject(setting));
            }
            Raise(ServiceNotification.PolicySetChanged, null);
            return new SimpleStringMessage(true, "Saved " + list.UserPolicySettings?.Length + " settings.");
        }

        private GetConfigurationOutput GetUserPolicyConfiguration(GetConfigurationInput input)
        {
            string configuration = (string)Section("policies")[input.Name];
            if (configuration == null)
            {
                return new GetConfigurationOutput(GetConfigurationStatus.ConfigurationNotFound, null);
            }
            return new GetConfigurationOutput(GetConfigurationStatus.Success, configuration);
        }

        private SaveConfigurationOutput SaveUserPolicyConfiguration(SaveConfigurationInput input)
        {
            Section("policies")[input.Name] = input.Configuration;
            Raise(ServiceNotification.PolicySetChanged, null);
            return new SaveConfigurationOutput(SaveConfigurationStatus.Success);
        }

        private ProxyContextMessage UserPolicyGetUserProxy(NoInputMessage input)
        {
            JArray proxies = _state["proxy"] as JArray ?? new JArray();
            return new ProxyContextMessage(proxies.OfType<JObject>().Select(ToWebProxyItem).ToArray());
        }

        private SimpleOutputMessage UserPolicySetUserProxy(ProxyContextMessage message)
        {
            _state["proxy"] = new JArray(message.Proxies.Where(p => p != null).Select(FromWebProxyItem));
            return new SimpleOutputMessage(true);
        }

        private SimpleOutputMessage SendDiscoveredProxyToService(ProxyContextMessage message)
        {
            _state["discoveredProxy"] = new JArray(message.Proxies.Where(p => p != null).Select(FromWebProxyItem));
            return new SimpleOutputMessage(true);
        }

        private static WebProxyItem ToWebProxyItem(JObject proxy)
        {
            return new WebProxyItem
            {
                Type = proxy["type"]?.ToObject<WebProxyType>() ?? WebProxyType.IE,
                Server = (string)proxy["server"] ?? string.Empty,
                Script = (string)proxy["script"] ?? string.Empty,
                Username = (string)proxy["username"] ?? string.Empty,
                Password = SecureStringHelper.CreateSecureString((string)proxy["password"] ?? string.Empty)
            };
        }

        private static JObject FromWebProxyItem(WebProxyItem proxy)
        {
            return new JObject
            {
                { "type", proxy.Type.ToString() },
                { "server", proxy.Server ?? string.Empty },
                { "script", proxy.Script ?? string.Empty },
                { "username", proxy.Username ?? string.Empty },
                { "password", proxy.Password == null ? string.Empty : SecureStringHelper.CreateString(proxy.Password) }
            };
        }
    }
}
