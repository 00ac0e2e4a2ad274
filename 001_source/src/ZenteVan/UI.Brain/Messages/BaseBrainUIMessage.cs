using System;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ui.brain.Messages
{
  /// <summary>
  /// provides base implementation of brain UI message
  /// </summary>
  public abstract class BaseBrainUIMessage : IBrainUIMessage
  {
    object _supressionKey;
    MessageType _messageType;
    JObject _data;
    public MessageType MessageType { get => _messageType;}

    public BaseBrainUIMessage(MessageType messageType)
    {
      _messageType = messageType;
      _supressionKey = messageType;
    }

    public BaseBrainUIMessage(object supressionKey, MessageType messageType)
    {
      _messageType = messageType;
      _supressionKey = supressionKey ?? messageType;
    }

    public object SupressionKey {
      get => _supressionKey;
    }
    public virtual bool SuppressIfPossible {
      get => true;
    }
    protected virtual JObject DataPayload {
      get => Data;
    }
    protected JObject Data {
      get => _data ?? (_data = new JObject() { { "type", MessageType.ToString() } });
    }

    public void SendPayload(Action<string> callBack)
    {
      callBack(JsonConvert.SerializeObject(DataPayload));
    }
  }
}
