/*
 * Search failure kinds; None, the zero default, means no error.
 */
namespace ui.brain.Messages
{
    public enum SearchError
    {
        None,
        Unknown,
        UnableToLoad,
        CatalogSync
    }
}
