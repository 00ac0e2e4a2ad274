/*
 * Two-valued activation outcome; Error is the zero default.
 */
namespace ui.brain.Messages
{
    public enum ActivateResult
    {
        Error,
        Success
    }
}
