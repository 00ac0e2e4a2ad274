/*
 * Three-way provisioning result, with Unknown as the third option.
 */
namespace ui.brain.Helpers
{
    public enum HasBeenProvisionedOutcome
    {
        Provisioned,
        NotProvisioned,
        Unknown
    }
}
