// Stand-in for Xamarin.Mac's CoreFoundation (macOS only; not this product's code): the system's proxy settings,
// read here from the http_proxy environment variable ("host:port" or "http://host:port/").
using System;

namespace CoreFoundation
{
	public static class CFNetwork
	{
		public static CFProxySettings GetSystemProxySettings()
		{
			var settings = new CFProxySettings();
			var proxy = Environment.GetEnvironmentVariable("http_proxy");
			if (!string.IsNullOrEmpty(proxy))
			{
				var proxyUri = new Uri(proxy.Contains("://") ? proxy : "http://" + proxy);
				settings.HTTPEnable = true;
				settings.HTTPProxy = proxyUri.Host;
				settings.HTTPPort = proxyUri.IsDefaultPort ? 0 : proxyUri.Port;
			}
			return settings;
		}
	}

	public class CFProxySettings
	{
		public bool HTTPEnable { get; internal set; }

		public string HTTPProxy { get; internal set; }

		public int HTTPPort { get; internal set; }
	}
}
