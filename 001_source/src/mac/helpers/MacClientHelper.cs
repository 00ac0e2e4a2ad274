/*
 * Two static helpers. One runs NSApplication.Init once per process under a lock. The other calls
 * the first, then reads the system HTTP proxy settings into a WebProxyItem. The proxy reader logs
 * and returns null when the settings object is null or any exception is thrown, and it also
 * returns null when the HTTP proxy is off or its host is blank.
 */
using System;
using AppKit;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Utilities;
using Foundation;

namespace mac.helpers
{
    public class MacClientHelper
    {
        static object _lockOnObj = new object();
        static bool _NSAppInitialized = false;

        public MacClientHelper()
        {
        }

        public static void InitializeNSApplication()
        {
            lock (_lockOnObj)
            {
                if (!_NSAppInitialized)
                {
                    try
                    {
                        NSApplication.Init();
                        // The flag is set only after Init returns. A failed attempt is written to
                        // the console, and the next call tries again.
                        _NSAppInitialized = true;
                    }
                    catch (Exception ex)
                    {
                        System.Console.Out.WriteLine("NSApplication.Init() failed = " + ex);
                    }
                }
            }
        }

        public static WebProxyItem GetProxySettings(LoggingContext loggingContext)
        {
            using (var log = new MethodLogging(loggingContext, "MacClientHelper.GetProxySettings"))
            {
                try
                {
					InitializeNSApplication();
                    CoreFoundation.CFProxySettings settings = CoreFoundation.CFNetwork.GetSystemProxySettings();
                    if (settings == null)
                    {
                        log.Log(LogLevel.ERROR, "Unexpected null value retrieved for mac proxy settings");
                        Console.Error.WriteLine("Unexpected null value retrieved for mac proxy settings");
                        return null;
                    }

                    WebProxyItem proxyItem = null;
                    if (settings.HTTPEnable && (settings.HTTPProxy.Length > 0))
                    {
                        string serverName = settings.HTTPProxy.ToLower();
                        string proxyBundle = serverName.Contains("http://") ? serverName : "http://" + serverName;
                        if (settings.HTTPPort > 0)
                        {
                            proxyBundle += ":" + settings.HTTPPort;
                        }

                        if (log.IsLogging(LogLevel.DEBUG))
                        {
                            log.Log(LogLevel.DEBUG, string.Format("Discovered http proxy type \"Server\": \"{0}\"", proxyBundle));
                        }
                        Console.Out.WriteLine("Discovered http proxy type \"Server\": " + proxyBundle);
                        // Builds an External item from the address, with an empty string and an
                        // empty secure string as the last two arguments.
                        proxyItem = new WebProxyItem(WebProxyType.External, proxyBundle, String.Empty, SecureStringHelper.CreateSecureString(string.Empty));
                    }
                    return proxyItem;
                }
                catch (Exception ex)
                {
                    log.LogException(LogLevel.ERROR, "Encountered unexpected exception while attempting to retrieve mac proxy settings", ex);
                    Console.Error.WriteLine("Encountered an error while attempting to retrieve mac proxy settings, please try again." + ex.Message);
                    return null;
                }
            }
        }
    }
}
