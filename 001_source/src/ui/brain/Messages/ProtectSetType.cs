/*
 * Whether a protect set excludes or includes; Exclusion is the zero default.
 */
namespace ui.brain.Messages
{
    public enum ProtectSetType
    {
        Exclusion,
        Inclusion
    }
}
