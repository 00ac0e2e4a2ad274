/*
 * Sends proxy settings to the UI by writing the proxy type name, server, script, user name and
 * password into the inherited Data object, then returns base.DataPayload. Each string property
 * starts as string.Empty, so a value that is never assigned is sent as empty text.
 */
using Dalvabex.Common.Infrastructure.Configuration;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
  public class SetProxySettingsMessage : BaseBrainUIMessage
  {
    public string Script { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public WebProxyType ProxyType { get; set; }

    protected override JObject DataPayload
    {
      get
      {
        Data["type"] = ProxyType.ToString();
        Data["server"] = Server;
        Data["script"] = Script;
        Data["userName"] = UserName;
        Data["password"] = Password;
        return base.DataPayload;
      }
    }

    public SetProxySettingsMessage() : base( MessageType.SET_PROXY_SETTINGS )
    {
    }
  }
}
