// Stand-in for the maker's protection service client library (Dalvabex.Client.Infrastructure.ProtectionService), not
// this product's code: the processor of command-line actions that the client hands its arguments to before starting.
// The stand-in has no actions of its own: every argument is left to the program (e.g. /initializeare, which
// InitializeBrain reads itself).
using System;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public static class CommandLineParameterProcessing
    {
        /// <summary>
        /// Carries out the action the arguments ask for; returns true (with the exit code) when one was carried out
        /// and the program should end.
        /// </summary>
        public static bool ProcessArgumentActions(string applicationName, LoggingContext loggingContext, string[] args, out int exitCode, Func<LoggingContext, WebProxyItem> getProxySettings)
        {
            exitCode = 0;
            return false;
        }
    }
}
