// Stand-in for the maker's libraries Dalvabex.Client.Infrastructure(.Helpers, .Logging, .ProtectionService.Proxy) and
// Dalvabex.Common.Infrastructure.IO (not this product's code): small helpers of the client.
using System;
using System.IO;
using System.Net;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure;

namespace Dalvabex.Client.Infrastructure.Helpers
{
	public static class UtilityHelpers
	{
		public static string GetMyDocumentsPath()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		}
	}

	/// <summary>macOS Full Disk Access: whether the client must still ask the user to grant it.</summary>
	public static class MacOsFullDiskAccessHelpers
	{
		/// <summary>A file that only a process with Full Disk Access may read.</summary>
		private const string ProtectedDatabase = "/Library/Application Support/com.apple.TCC/TCC.db";

		/// <summary>The user asked not to see the instructions again ("Policy" / "ClientLocalSettings").</summary>
		public static bool HideFdaInstruction
		{
			get { return DalvabexConfiguration.GetConfiguration("Policy", "ClientLocalSettings", new ClientLocalConfiguration()).HideFdaInstructionsMac; }
		}

		/// <summary>True on macOS while this process cannot read a Full-Disk-Access-protected file.</summary>
		public static bool NeedToShowFdaModal(LoggingContext loggingContext)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "MacOsFullDiskAccessHelpers.NeedToShowFdaModal"))
			{
				if (!IsMacOs())
				{
					return false;
				}
				try
				{
					using (File.OpenRead(ProtectedDatabase))
					{
						return false;
					}
				}
				catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
				{
					methodLogging.Log(LogLevel.Debug, "Full Disk Access not granted", exception.Message);
					return true;
				}
			}
		}

		private static bool IsMacOs()
		{
			return Environment.OSVersion.Platform == PlatformID.MacOSX
				|| (Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists("/System/Library/CoreServices"));
		}
	}

	/// <summary>Proxy auto-configuration scripts.</summary>
	public static class WebProxyClientHelper
	{
		/// <summary>
		/// Reads the script at <paramref name="scriptLocation"/> (http, https or file URL, or a path); false if it cannot be read.
		/// <paramref name="scriptWasChanged"/> tells whether it differs from <paramref name="previousScriptContent"/>.
		/// </summary>
		public static bool DownloadProxyScript(LoggingContext loggingContext, string scriptLocation, string previousScriptContent,
			out string scriptContent, out bool scriptWasChanged)
		{
			scriptContent = string.Empty;
			scriptWasChanged = false;
			using (var methodLogging = new MethodLogging(loggingContext, "WebProxyClientHelper.DownloadProxyScript"))
			{
				try
				{
					Uri uri;
					if (Uri.TryCreate(scriptLocation, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
					{
						using (var webClient = new WebClient())
						{
							scriptContent = webClient.DownloadString(uri);
						}
					}
					else
					{
						scriptContent = File.ReadAllText(uri != null && uri.IsFile ? uri.LocalPath : scriptLocation);
					}
					scriptWasChanged = scriptContent != previousScriptContent;
					return true;
				}
				catch (Exception exception) when (exception is WebException || exception is IOException || exception is UnauthorizedAccessException
					|| exception is ArgumentException || exception is NotSupportedException)
				{
					methodLogging.LogException(LogLevel.Warning, "Proxy script could not be read: " + scriptLocation, exception);
					return false;
				}
			}
		}
	}
}

namespace Dalvabex.Client.Infrastructure
{
	/// <summary>The native SQLite library that the client's databases need.</summary>
	public static class SqliteHelper
	{
		/// <summary>Looks for the SQLite library beside the client and logs when it is missing.</summary>
		public static void EnsureThatSqliteDllIsAvailable(LoggingContext loggingContext)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "SqliteHelper.EnsureThatSqliteDllIsAvailable"))
			{
				string folder = Path.GetDirectoryName(typeof(SqliteHelper).Assembly.Location);
				bool sqliteIsAvailable = File.Exists(Path.Combine(folder, "sqlite3.dll")) || File.Exists(Path.Combine(folder, "libsqlite3.dylib"))
					|| File.Exists(Path.Combine(folder, "libsqlite3.so"));
				if (!sqliteIsAvailable)
				{
					methodLogging.Log(LogLevel.Warning, "SQLite library not found beside the client", folder);
				}
			}
		}
	}

	/// <summary>Where the client keeps its inventory databases.</summary>
	public static class BaseInventory
	{
		public static string InventoriesLocationPath { get; set; }
	}
}

namespace Dalvabex.Client.Infrastructure.Logging
{
	/// <summary>Whether log lines may also go to the SQLite log: the stand-in logs to its text file only, so nothing follows from it.</summary>
	public static class SqliteLogProvider
	{
		public static void PermitSqliteLogging(bool permit)
		{
		}
	}
}

namespace Dalvabex.Client.Infrastructure.ProtectionService.Proxy
{
	public enum NotificationType
	{
		NotRegistered,
		NotConfigured,
		RestoreOnly,
		SubscriptionError,
		WaitingForCustomerAction,
	}

	/// <summary>A notification of the notification definition, in the user's language.</summary>
	public class LocalisedNotificationMessage
	{
		public NotificationType NotificationType { get; set; }
		public string Message { get; set; }
		public string Url { get; set; }
		public bool DisplayInClient { get; set; }
	}
}

namespace Dalvabex.Common.Infrastructure.IO
{
	/// <summary>Client side of the Encrypting File System (no state of its own).</summary>
	public class EfsClientSideHelper
	{
	}
}
