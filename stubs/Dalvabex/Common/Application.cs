// Stand-in for the maker's libraries Dalvabex.Common.Infrastructure(.Configuration, .Utilities) (not this product's
// code): the application's start and stop, the machine, secure strings and web proxies.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace Dalvabex.Common.Infrastructure
{
	/// <summary>The client application: its device and its infrastructure (folders, log).</summary>
	public static class DalvabexApplication
	{
		public static Guid DeviceId { get; set; }

		/// <summary>Creates the client's folders and writes the start to the log.</summary>
		public static void StartInfrastructure()
		{
			Directory.CreateDirectory(DalvabexClient.Folders.SharedFolder);
			Directory.CreateDirectory(DalvabexClient.Folders.DatabasesFolder);
			Directory.CreateDirectory(DalvabexClient.Folders.LogsFolder);
			using (var methodLogging = new MethodLogging(LoggingContext.DefaultContext, "DalvabexApplication.StartInfrastructure"))
			{
				methodLogging.Log(LogLevel.Info, "Infrastructure started", DalvabexClient.Folders.RootFolder);
			}
		}

		public static void ShutdownInfrastructure()
		{
			using (var methodLogging = new MethodLogging(LoggingContext.DefaultContext, "DalvabexApplication.ShutdownInfrastructure"))
			{
				methodLogging.Log(LogLevel.Info, "Infrastructure shut down");
			}
		}
	}

	public static class OSInfo
	{
		/// <summary>The machine name without its domain.</summary>
		public static string ShortMachineName
		{
			get
			{
				string name = Environment.MachineName;
				int dot = name.IndexOf('.');
				return dot > 0 ? name.Substring(0, dot) : name;
			}
		}
	}
}

namespace Dalvabex.Common.Infrastructure.Utilities
{
	public static class SecureStringHelper
	{
		public static SecureString CreateSecureString(string text)
		{
			var secureString = new SecureString();
			foreach (char character in text ?? string.Empty)
			{
				secureString.AppendChar(character);
			}
			secureString.MakeReadOnly();
			return secureString;
		}

		public static string CreateString(SecureString secureString)
		{
			if (secureString == null)
			{
				return string.Empty;
			}
			IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
			try
			{
				return Marshal.PtrToStringUni(pointer);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(pointer);
			}
		}
	}
}

namespace Dalvabex.Common.Infrastructure.Configuration
{
	public enum WebProxyType
	{
		IE,
		Script,
		Manual,
		External,
	}

	/// <summary>
	/// A web proxy: the system's (IE), a configuration script (Script), a server (Manual) or a server the client found in
	/// its system's settings (External), with its credentials.
	/// </summary>
	public class WebProxyItem
	{
		public WebProxyItem()
		{
		}

		public WebProxyItem(WebProxyType type, string address, string username, SecureString password)
		{
			Type = type;
			if (type == WebProxyType.Script)
			{
				Script = address;
			}
			else if (type == WebProxyType.Manual || type == WebProxyType.External)
			{
				Server = address;
			}
			Username = username;
			Password = password;
		}

		public WebProxyType Type { get; set; }
		public string Script { get; set; }
		public string ScriptContent { get; set; }
		public string Server { get; set; }
		public string Username { get; set; }
		public SecureString Password { get; set; }
	}
}
