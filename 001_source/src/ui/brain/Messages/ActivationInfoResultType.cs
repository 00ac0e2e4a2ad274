/*
 * Activation info outcome: none, an error, or which passphrase step comes next.
 */
namespace ui.brain.Messages
{
    public enum ActivationInfoResultType
    {
        None,
        Error,
        EnterPassphrase,
        CreatePassphrase
    }
}
