/*
 * Command kinds; InitializeARE is the zero default.
 */
namespace ui.brain.Messages
{
    public enum CommandType
    {
        InitializeARE,
        UpdateClient,
        Url,
        ViewFilesWithIssues,
        DismissHybridPolicyMessage
    }
}
