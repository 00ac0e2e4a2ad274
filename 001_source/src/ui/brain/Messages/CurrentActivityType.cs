/*
 * Which activity is current: protecting, restoring or vault erasing.
 */
namespace ui.brain.Messages
{
    public enum CurrentActivityType
    {
        Protecting,
        Restoring,
        VaultErasing
    }
}
