/*
 * Kinds of value a replacement holds: bytes, number, percent or string.
 */
namespace ui.brain.Messages
{
    public enum ReplacementType
    {
        Bytes,
        Number,
        Percent,
        String
    }
}
