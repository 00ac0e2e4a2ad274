/*
 * Builds an XML report of an installation or activation step, posts it over HTTP to a tracking
 * URL, and appends the same text to a local log file. Both public submit methods funnel into one
 * private builder, which gathers timestamps, process identity and OS details, then hands UTF-8
 * bytes to the static sender. If the first post fails and a forwarder URL is set, the same bytes
 * are posted there. Every failure is swallowed, so callers learn the outcome only through the
 * returned flag.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace Dalvabex.Common.Infrastructure.InstallationTracking
{
    /// <summary>
    /// Holds the endpoints and log path set at construction. Every submit reuses them, and
    /// instances keep no other state.
    /// </summary>
    public class InstallationTracker
    {
        private Uri _VaultInstallationTrackingUrl;
        private WebProxy _WebProxyForInstallationTrackerUrl;
        /// <summary>
        /// Optional fallback target; null disables the retry.
        /// </summary>
        private Uri _ForwarderUrl;
        /// <summary>
        /// Receives every built report, whether or not any post succeeded.
        /// </summary>
        private string _LogFilePath;

        public InstallationTracker(Uri vaultInstallationTrackingUrl, WebProxy webProxyForInstallationTrackerUrl, Uri forwarderUrl, string logFilePath)
        {
            _WebProxyForInstallationTrackerUrl = webProxyForInstallationTrackerUrl;
            _VaultInstallationTrackingUrl = vaultInstallationTrackingUrl;
            _ForwarderUrl = forwarderUrl;
            _LogFilePath = logFilePath;
        }

        /// <summary>
        /// Reports any stage with a caller-supplied reason. Guid.Empty is passed for the device, so
        /// no InstalledDeviceId element is written.
        /// </summary>
        public bool SubmitInstallationLog(Guid installationId, InstallationStage installationStage, bool hasIssues, int reasonCode, string installationVersion, string activationCode, Guid companyId, string machineName, TrackingOSVersionInfo osVersion, long memoryInstalledBytes, System.Collections.Generic.Dictionary<string,string> extraInformation)
        {
            return SubmitInstallationLogInternal(installationId, installationStage, Guid.Empty, hasIssues, reasonCode, installationVersion, activationCode, companyId, machineName, osVersion, memoryInstalledBytes, extraInformation);
        }

        /// <summary>
        /// Reports a successful activation: stage Activated, no issues, reason 0, plus the device
        /// id, which appears in the XML only if it is not Guid.Empty.
        /// </summary>
        public bool SubmitInstallationActivatedLog(Guid installationId, Guid deviceIdInstalled, string installationVersion, string activationCode, Guid companyId, string machineName, TrackingOSVersionInfo osVersion, long memoryInstalledBytes, System.Collections.Generic.Dictionary<string, string> extraInformation)
        {
            return SubmitInstallationLogInternal(installationId, InstallationStage.Activated, deviceIdInstalled, false, (int)DeviceInstallationStateReason.NoReason, installationVersion, activationCode, companyId, machineName, osVersion, memoryInstalledBytes, extraInformation);
        }

        /// <summary>
        /// Writes the report, posts it, retries on the forwarder, then logs it. Returns true only
        /// when one of the posts got 200 OK. An exception while building the XML leaves the result
        /// false and sends nothing.
        /// </summary>
        private bool SubmitInstallationLogInternal(Guid installationId, InstallationStage installationStage, Guid deviceIdIfInstalled, bool hasIssues, int reasonCode, string installationVersion, string activationCode, Guid companyId, string machineName, TrackingOSVersionInfo osVersion, long memoryInstalledBytes, System.Collections.Generic.Dictionary<string,string> extraInformation)
        {
            bool success = false;
            try
            {
                String BodyString;

                using (StringWriter output = new StringWriter())
                {
                    using (XmlTextWriter xmlWriter = new XmlTextWriter(output))
                    {
                        xmlWriter.Formatting = Formatting.Indented;

                        // Everything below nests under one root element named xml, closed by the
                        // last WriteEndElement.
                        xmlWriter.WriteStartElement("xml");

                        // One UTC reading feeds both time fields, so they describe the same
                        // instant. For example, 12:00:00 UTC on a UTC+2 machine gives a
                        // LocalClientTime of 14:00:00.
                        DateTime now = DateTime.UtcNow;

                        if (deviceIdIfInstalled != Guid.Empty)
                        {
                            xmlWriter.WriteElementString("InstalledDeviceId", deviceIdIfInstalled.ToString());
                        }

                        xmlWriter.WriteElementString("UtcClientTime", now.ToString("yyyy-MM-dd HH:mm:ss"));
                        xmlWriter.WriteElementString("LocalClientTime", now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                        xmlWriter.WriteElementString("InstallInstanceId", installationId.ToString());
                        xmlWriter.WriteElementString("HasIssues", hasIssues == true ? "true" : "false");
                        // ToString on a flags enum gives a single stage's name, such as Installed.
                        // A combination gives a matching mask name or a comma-separated list such
                        // as "PreInstall, Installing".
                        xmlWriter.WriteElementString("InstallationStage", installationStage.ToString());
                        xmlWriter.WriteElementString("ReasonCode", reasonCode.ToString());
                        // A null code still produces an empty ActivationCode element, whereas the
                        // optional fields further down are omitted when empty.
                        xmlWriter.WriteElementString("ActivationCode", activationCode == null ? string.Empty : activationCode);

                        string processUser = null;
                        bool? isAdmin = null;
                        // The identity lookup is best-effort: if it throws, processUser stays null
                        // and isAdmin stays unset. The result is ProcessUsername NA and no
                        // administrators element.
                        try
                        {
                            // On macOS and Unix only the user name is read; the Windows identity
                            // and role check run on every other platform.
                            if (Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix)
                            {
                                processUser = System.Environment.UserName;
                            }
                            else
                            {
                                System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                                processUser = identity.Name;

                                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
                                isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                            }
                        }
                        catch
                        {
                        }

                        xmlWriter.WriteElementString("ProcessUsername", processUser != null ? processUser : "NA");

                        if (isAdmin.HasValue)
                        {
                            xmlWriter.WriteElementString("ProcessUserIsMemberOfAdministratorsGroups", isAdmin.Value == true ? "true" : "false");
                        }

                        if (companyId != Guid.Empty)
                        {
                            xmlWriter.WriteElementString("CompanyId", companyId.ToString());
                        }

                        if (!string.IsNullOrEmpty(installationVersion))
                        {
                            xmlWriter.WriteElementString("InstallVersion", installationVersion);
                        }

                        if (!string.IsNullOrEmpty(machineName))
                        {
                            xmlWriter.WriteElementString("MachineName", machineName);
                        }

                        // A null osVersion omits the whole OSVersion block; null strings inside it
                        // become empty elements.
                        if (osVersion != null)
                        {
                            xmlWriter.WriteStartElement("OSVersion");
                            {
                                xmlWriter.WriteElementString("Platform", osVersion.Platform == null ? string.Empty : osVersion.Platform);

                                xmlWriter.WriteElementString("Bits", osVersion.Bits.ToString());

                                xmlWriter.WriteElementString("Name", osVersion.Name == null ? string.Empty : osVersion.Name);
                                xmlWriter.WriteElementString("NameFromVersionInfo", osVersion.NameFromVersionInfo == null ? string.Empty : osVersion.NameFromVersionInfo);
                                xmlWriter.WriteElementString("EditionFromVersionInfo", osVersion.EditionFromVersionInfo == null ? string.Empty : osVersion.EditionFromVersionInfo);

                                // The numeric details are written only when the major version is
                                // positive, so a zero major drops all ten elements together.
                                if (osVersion.MajorVersionNumber > 0)
                                {
                                    xmlWriter.WriteElementString("Major", osVersion.MajorVersionNumber.ToString());
                                    xmlWriter.WriteElementString("Minor", osVersion.MinorVersionNumber.ToString());
                                    xmlWriter.WriteElementString("Build", osVersion.BuildVersionNumber.ToString());
                                    xmlWriter.WriteElementString("PlatformId", osVersion.PlatformId.ToString());
                                    xmlWriter.WriteElementString("CSDVersion", osVersion.CSDVersion == null ? string.Empty : osVersion.CSDVersion);
                                    xmlWriter.WriteElementString("ServicePackMajor", osVersion.ServicePackMajor.ToString());
                                    xmlWriter.WriteElementString("ServicePackMinor", osVersion.ServicePackMinor.ToString());
                                    xmlWriter.WriteElementString("ProductType", osVersion.ProductType.ToString());
                                    xmlWriter.WriteElementString("SuiteMask", osVersion.SuiteMask.ToString());
                                    xmlWriter.WriteElementString("Edition", osVersion.Edition.ToString());
                                }

                            }
                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteElementString("MemoryInstalledBytes", memoryInstalledBytes.ToString());

                        // Always present, and empty when extraInformation is null or has no entry
                        // with a non-empty key.
                        xmlWriter.WriteStartElement("params");
                        if (extraInformation != null)
                        {
                            foreach (var eachItem in extraInformation)
                            {
                                string paramName = eachItem.Key;
                                if (!string.IsNullOrEmpty(paramName))
                                {
                                    string paramValue = eachItem.Value;
                                    // A null value is written as an empty value element rather
                                    // than skipped.
                                    if (string.IsNullOrEmpty(paramValue)) paramValue = string.Empty;

                                    xmlWriter.WriteStartElement("param");
                                    {
                                        xmlWriter.WriteElementString("name", paramName);
                                        xmlWriter.WriteElementString("value", paramValue);
                                    }
                                    xmlWriter.WriteEndElement();
                                }
                            }
                        }
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement();
                    }

                    // Read only after the XML writer's using block ends, so all end tags have been
                    // flushed into the string.
                    BodyString = output.ToString();
                }

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(BodyString);

                success = SendBytesToUrlExpectNoResponseBytes(_VaultInstallationTrackingUrl, _WebProxyForInstallationTrackerUrl, bytes);
                // Tried only after the primary post fails, using a new default WebProxy instead of
                // the configured one.
                if (!success && _ForwarderUrl != null)
                {
                    //Try again sending to forwarder
                    WebProxy webProxy = new WebProxy();
                    success = SendBytesToUrlExpectNoResponseBytes(_ForwarderUrl, webProxy, bytes);
                }

                { //Append to logfile regardless of outcome
                    // Runs after both posts, so success is already decided. With FileShare.None,
                    // the append fails if another handle holds the file, and that exception is
                    // swallowed without changing the result.
                    using (FileStream fileStream = new FileStream(_LogFilePath, FileMode.Append, FileAccess.Write, FileShare.None))
                    {
                        using (StreamWriter sw = new StreamWriter(fileStream))
                        {
                            sw.WriteLine(BodyString);
                        }
                    }
                }
            }
            catch
            {
            }

            return success;
        }

        /// <summary>
        /// Posts the bytes and counts only HTTP 200 as success. Any other status or any exception
        /// returns false, and the response body is never read.
        /// </summary>
        public static bool SendBytesToUrlExpectNoResponseBytes(Uri url, WebProxy webProxy, byte[] bytes)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);

                // Outside macOS and Unix, write buffering is turned off, which depends on
                // ContentLength being set before the body is written.
                if (Environment.OSVersion.Platform != PlatformID.MacOSX && Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    request.AllowWriteStreamBuffering = false;
                }
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;

                // A null proxy leaves the request's default proxy in place.
                if (webProxy != null)
                {
                    request.Proxy = webProxy;
                }

                using (System.IO.Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                // GetResponse throws for error statuses, which lands in the catch. A non-200
                // success status such as 204 falls through to false.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
