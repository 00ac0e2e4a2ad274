/*
 * Result of saving proxy settings; Success is zero and the other members name failures.
 */
namespace ui.brain.Messages
{
    public enum SaveProxyResult
    {
        Success,
        BadScriptLocation,
        CantParseServer,
        GeneralError
    }
}
