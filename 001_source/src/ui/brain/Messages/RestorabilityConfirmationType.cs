/*
 * Restorability answer; None is the zero default.
 */
namespace ui.brain.Messages
{
    public enum RestorabilityConfirmationType
    {
        None,
        Restorable,
        NotRestorable
    }
}
