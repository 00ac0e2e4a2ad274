namespace ui.brain.Helpers
{
    /// <summary>
    /// Definitions of created in-line LoggingContext instances for quickly subdividing logs into classifications.
    /// </summary>
    public static class LoggingContexts
    {
        /// <summary>
        /// HYBRID_APP_REALLY_BROKEN writes "[HybridAppBroken]", so search logs for that text, not
        /// the constant name.
        /// </summary>
        public const string ANGULAR_LOG_ENTRY = "[AngularLogEntry]";
        public const string HYBRID_APP_COMMUNICATION = "[HybridAppCommunication]";
        public const string HYBRID_APP_REALLY_BROKEN = "[HybridAppBroken]";
        public const string HYBRID_APP_STARTUP = "[HybridAppStartup]";
        public const string HYBRID_APP_TIMINGS = "[HybridAppTimings]";
    }
}
