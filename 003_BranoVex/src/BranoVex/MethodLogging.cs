/*
 * Writes a custom action's progress as timestamped lines to a log file and, on failure, reports
 * the error to an installation tracking service. The constructor writes a Begin line and Dispose
 * an End line, so a using block brackets the action's own entries. The Log overloads all end in
 * Write, which appends one line per call. LogAndTrack first logs the failure as an error. It then
 * reads the tracking settings from the custom action data and submits them, with the machine's OS
 * details, through InstallationTracker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Dalvabex.Common.Infrastructure.InstallationTracking;

namespace BranoVex
{
    /// <summary>
    /// Logs a custom action's steps to the installer's log file, from its start to its end (a using block).
    /// </summary>
    public class MethodLogging : IDisposable
    {
        /// <summary>
        /// When this is null or empty, every Write does nothing, so the class also works where no
        /// log file was given.
        /// </summary>
        private readonly string logFilePath;
        /// <summary>
        /// Written into every log line and sent as the Method entry when a failure is tracked.
        /// </summary>
        private readonly string methodName;

        public MethodLogging(string logFilePath, string methodName)
        {
            this.logFilePath = logFilePath;
            this.methodName = methodName;
            // Written at construction, so the log shows where the action started even if it fails
            // before logging anything else.
            Write("INFO", "Begin");
        }

        public void Log(string message)
        {
            Log(message, null, null, false);
        }

        public void Log(string message, Exception exception)
        {
            Log(message, exception, null, false);
        }

        /// <summary>
        /// Builds one multi-line entry: the message, then the exception's ToString on its own line,
        /// then one Key: Value line per dictionary entry. For example, message Copy failed with
        /// {Log: setup.log} and isError true writes Copy failed, a new line and Log: setup.log, all
        /// at level ERROR.
        /// </summary>
        public void Log(string message, Exception exception, Dictionary<string, string> extraInformation, bool isError)
        {
            StringBuilder text = new StringBuilder(message);
            if (exception != null)
            {
                text.Append(Environment.NewLine).Append(exception);
            }
            if (extraInformation != null)
            {
                foreach (KeyValuePair<string, string> item in extraInformation)
                {
                    text.Append(Environment.NewLine).Append(item.Key).Append(": ").Append(item.Value);
                }
            }
            Write(isError ? "ERROR" : "INFO", text.ToString());
        }

        /// <summary>
        /// Logs a failure and reports it to the installation tracking URLs that the custom action data holds.
        /// </summary>
        public void LogAndTrack(string logFile, CustomActionData customData, string message, Exception exception, DeviceInstallationStateReason reason, Dictionary<string, string> logFiles = null)
        {
            // The log files dictionary goes into the local log here, and again into the tracked
            // data below.
            Log(message, exception, logFiles, true);

            string trackingUrl = Read(customData, "INSTALLATIONTRACKINGURL");
            // Read returns an empty string for a missing key or null custom action data, so
            // without a tracking URL the failure stays in the local log only.
            if (trackingUrl == string.Empty)
            {
                Log("No INSTALLATIONTRACKINGURL, the failure is not reported");
                return;
            }
            // Optional: when it is empty, the tracker gets null instead of a forwarder Uri.
            string forwarderUrl = Read(customData, "INSTALLATIONFORWARDERTRACKINGURL");

            Dictionary<string, string> extraInformation = new Dictionary<string, string>();
            extraInformation.Add("Method", methodName);
            extraInformation.Add("Message", message);
            if (exception != null)
            {
                extraInformation.Add("Exception", exception.ToString());
            }
            if (logFiles != null)
            {
                foreach (KeyValuePair<string, string> item in logFiles)
                {
                    // The indexer is used, not Add, so a log file key equal to Method, Message or
                    // Exception replaces that entry instead of throwing.
                    extraInformation[item.Key] = item.Value;
                }
            }

            Guid installInstanceId;
            // A missing or malformed id leaves Guid.Empty, and the report is still sent.
            Guid.TryParse(Read(customData, "INSTALLINSTANCEID"), out installInstanceId);
            Guid companyId;
            Guid.TryParse(Read(customData, "COMPANYID"), out companyId);

            // Only the fields set below come from Environment.OSVersion; the other
            // TrackingOSVersionInfo members keep their defaults of null or 0.
            OperatingSystem os = Environment.OSVersion;
            TrackingOSVersionInfo osVersion = new TrackingOSVersionInfo
            {
                Platform = os.Platform.ToString(),
                Name = os.VersionString,
                CSDVersion = os.ServicePack,
                Bits = Environment.Is64BitOperatingSystem ? 64 : 32,
                MajorVersionNumber = os.Version.Major,
                MinorVersionNumber = os.Version.Minor,
                BuildVersionNumber = os.Version.Build,
                PlatformId = (int)os.Platform
            };

            // new Uri throws UriFormatException for a non-empty tracking URL that is not a valid
            // absolute URI, and that exception leaves this method.
            InstallationTracker tracker = new InstallationTracker(new Uri(trackingUrl), null,
                forwarderUrl == string.Empty ? null : new Uri(forwarderUrl), Read(customData, "INSTALLATIONTRACKINGLOGFILEPATH"));
            bool sent = tracker.SubmitInstallationLog(installInstanceId, InstallationStage.Installing, true, (int)reason,
                Read(customData, "ProductVersion"), Read(customData, "ACTIVATIONCODE"), companyId, Environment.MachineName, osVersion, 0, extraInformation);
            // The reason is written by its enum name, and the outcome of the submission goes to
            // the local log only.
            Log(sent ? "The failure was reported (" + reason + ")" : "The failure could not be reported (" + reason + ")");
        }

        private static string Read(CustomActionData customData, string key)
        {
            return customData != null && customData.ContainsKey(key) ? customData[key] : string.Empty;
        }

        private void Write(string level, string text)
        {
            if (string.IsNullOrEmpty(logFilePath))
            {
                return;
            }
            try
            {
                // Each call opens, appends to and closes the file. A line is the local time to the
                // millisecond, the level, the method name, the text and a newline.
                File.AppendAllText(logFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}", DateTime.Now, level, methodName, text, Environment.NewLine));
            }
            catch (IOException)
            {
                // a log that cannot be written does not stop the installation
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Only writes the End line; there is nothing to release.
        /// </summary>
        public void Dispose()
        {
            Write("INFO", "End");
        }
    }
}
