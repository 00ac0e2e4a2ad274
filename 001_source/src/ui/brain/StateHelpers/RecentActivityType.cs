/*
 * Lists recent activity kinds, with Unknown as the zero default.
 */
namespace ui.brain.StateHelpers {
  public enum RecentActivityType {
    Unknown
    , ProcessingSet
    , JobInfo
  }
}
