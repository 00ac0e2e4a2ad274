/*
 * Keys that name boolean data fields in UI messages.
 */
namespace ui.brain.Messages
{
    public enum BooleanUiMessageDataKey
    {
        hideFdaInstructions,
        fdaPreferencesWaiting,
        fdaApplicable,
        finderApplicationsWaiting
    }
}
