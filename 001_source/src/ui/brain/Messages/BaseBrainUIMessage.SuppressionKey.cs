/*
 * Gives every brain UI message a suppression key: the constructor stores the supplied key or falls
 * back to the message type, and the getter repeats that fallback when the field was never set.
 */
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
    object _suppressionKey;

    public BaseBrainUIMessage(object suppressionKey, MessageType messageType) : this(messageType)
    {
      _suppressionKey = suppressionKey ?? messageType;
    }

    public object SuppressionKey {
      get => _suppressionKey ?? MessageType;
    }
  }
}
