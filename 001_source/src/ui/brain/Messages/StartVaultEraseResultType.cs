/*
 * Result of starting a vault erase; AllGood is zero, and the other members name blocking states or
 * results.
 */
namespace ui.brain.Messages
{
    public enum StartVaultEraseResultType
    {
        AllGood,
        CurrentlyRestoring,
        CurrentlyVaultErasing,
        VaultIsOffline,
        SubmissionError,
        CatalogSyncing,
        JobSubmitted
    }
}
