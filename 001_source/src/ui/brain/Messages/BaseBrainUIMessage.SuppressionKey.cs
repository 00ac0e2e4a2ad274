using System;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ui.brain.Messages
{
  /// <summary>
  /// provides base implementation of brain UI message
  /// </summary>
  public abstract partial class BaseBrainUIMessage : IBrainUIMessage
  {
    object _supressionKey;

    public BaseBrainUIMessage(object supressionKey, MessageType messageType) : this(messageType)
    {
      _supressionKey = supressionKey ?? messageType;
    }

    public object SupressionKey {
      get => _supressionKey ?? MessageType;
    }
  }
}
