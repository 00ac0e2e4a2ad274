using System;

namespace ui.brain.Messages
{
  /// <summary>
  /// A message from the brain to the UI: what BaseBrainUIMessage offers its callers.
  /// </summary>
  public interface IBrainUIMessage
  {
    MessageType MessageType { get; }
    object SuppressionKey { get; }
    /// <summary>
    /// UpdateRestoreCurrentViewMessage and UpdateRestoreJobDetailsMessage always return false here.
    /// </summary>
    bool SuppressIfPossible { get; }
    void SendPayload(Action<string> callBack);
  }
}
