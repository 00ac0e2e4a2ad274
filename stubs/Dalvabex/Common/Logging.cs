// Stand-in for the maker's libraries Dalvabex.Common.Infrastructure and .Logging (logging part; not this product's code):
// LoggingContext and MethodLogging append lines to a log file in DalvabexClient.Folders.LogsFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Dalvabex.Common.Infrastructure.Logging;

namespace Dalvabex.Common.Infrastructure
{
	/// <summary>Severity of a log line; names that mean the same level share a value.</summary>
	public enum LogLevel
	{
		HYPERDEBUG = 0,
		Verbose = 1,
		Debug = 2,
		DEBUG = Debug,
		Diagnostic = Debug,
		Checkpoint = 3,
		Info = 4,
		Information = Info,
		Normal = Info,
		Expected = 5,
		Handled = 6,
		Medium = 7,
		Warning = 8,
		Warn = Warning,
		WARNING = Warning,
		DCWARN = Warning,
		High = 9,
		Error = 10,
		ERROR = Error,
		DCERROR = Error,
		Severe = 11,
		Critical = 12,
		Unhandled = 13,
	}

	/// <summary>
	/// Where a chain of calls logs to: a tag written on each line.
	/// Lines below the level set in the settings ("Logging", "LogLevel", default Debug) are not written.
	/// </summary>
	public class LoggingContext
	{
		private static LoggingContext _defaultContext;

		public LoggingContext(bool enabled, string tag, string description)
		{
			Enabled = enabled;
			Tag = tag;
		}

		public static LoggingContext DefaultContext
		{
			get { return _defaultContext ?? (_defaultContext = new LoggingContext(true, "[Default]", "Default context")); }
		}

		public bool Enabled { get; private set; }
		public string Tag { get; private set; }

		public LogLevel LogLevel
		{
			get { return LogWriter.Level; }
		}
	}

	/// <summary>The logging contexts shared by a program's parts.</summary>
	public static class CommonLogging
	{
		private static LoggingContext _currentUserProcessContext;

		/// <summary>The context of the program running for the signed-in user (the client).</summary>
		public static LoggingContext CurrentUserProcessContext
		{
			get { return _currentUserProcessContext ?? (_currentUserProcessContext = new LoggingContext(true, "[CurrentUserProcess]", "Current user process")); }
		}
	}

	/// <summary>Logs for one method of one context; disposing it writes the method's exit.</summary>
	public class MethodLogging : IDisposable
	{
		private readonly LoggingContext _context;
		private bool _disposed;

		public MethodLogging(LoggingContext context, string methodName)
		{
			_context = context ?? LoggingContext.DefaultContext;
			MethodContext = methodName;
			Log(LogLevel.HYPERDEBUG, "Enter");
		}

		public string MethodContext { get; private set; }

		public LogLevel MethodLogLevel
		{
			get { return _context.LogLevel; }
		}

		public bool IsLogging(LogLevel level)
		{
			return _context.Enabled && level >= MethodLogLevel;
		}

		public void Log(LogLevel level, string message)
		{
			Log(level, message, null);
		}

		public void Log(LogLevel level, string message, string detail)
		{
			if (!IsLogging(level) || !LoggingManager.MayLog(MethodContext))
			{
				return;
			}
			var line = new StringBuilder();
			line.Append(DateTime.UtcNow.ToString("o")).Append(' ').Append(level).Append(' ')
				.Append(_context.Tag).Append(' ').Append(MethodContext).Append(": ").Append(message);
			if (!string.IsNullOrEmpty(detail))
			{
				line.Append(" | ").Append(detail);
			}
			LogWriter.Write(line.ToString());
		}

		public void LogException(LogLevel level, Exception exception)
		{
			LogException(level, "Exception", null, exception);
		}

		public void LogException(LogLevel level, string message, Exception exception)
		{
			LogException(level, message, null, exception);
		}

		public void LogException(LogLevel level, string message, string detail, Exception exception)
		{
			string text = exception == null ? detail : (string.IsNullOrEmpty(detail) ? exception.ToString() : detail + " | " + exception);
			Log(level, message, text);
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;
				Log(LogLevel.HYPERDEBUG, "Exit");
			}
		}
	}

	/// <summary>Appends log lines to the client's log file.</summary>
	internal static class LogWriter
	{
		private static readonly object _lock = new object();
		private static LogLevel? _level;

		public static LogLevel Level
		{
			get
			{
				if (_level == null)
				{
					_level = DalvabexConfiguration.GetConfiguration("Logging", "LogLevel", LogLevel.Debug);
				}
				return _level.Value;
			}
		}

		public static string LogFilePath
		{
			get { return Path.Combine(DalvabexClient.Folders.LogsFolder, "ZenteVan.log"); }
		}

		public static void Write(string line)
		{
			try
			{
				lock (_lock)
				{
					Directory.CreateDirectory(DalvabexClient.Folders.LogsFolder);
					File.AppendAllText(LogFilePath, line + Environment.NewLine);
				}
			}
			catch (IOException)
			{
				// a log line that cannot be written is dropped
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}

namespace Dalvabex.Common.Infrastructure.Logging
{
	/// <summary>Settings of the method context governor (how often one method may log).</summary>
	public class MethodContextLogLimitingConfiguration
	{
		public bool Enabled { get; set; }
		public int NumberOfMethodContextsToTrack { get; set; } = 100;
		public int LogCountAllowedInAContextBeforeLimited { get; set; } = 100;
		public int SecondsConsideredInDeterminingLogCountForLimiting { get; set; } = 10;
		public int SecondsUntilNextLogAllowed { get; set; } = 60;
	}

	/// <summary>
	/// The method context governor: once a method has logged more than the allowed lines within the window,
	/// its lines are dropped until the pause has passed.
	/// </summary>
	public static class LoggingManager
	{
		private class Governor
		{
			public int ContextsToTrack;
			public int CountAllowed;
			public TimeSpan Window;
			public TimeSpan Pause;
			public readonly Dictionary<string, Queue<DateTime>> Lines = new Dictionary<string, Queue<DateTime>>();
			public readonly Dictionary<string, DateTime> LimitedUntil = new Dictionary<string, DateTime>();
		}

		private static readonly object _lock = new object();
		private static Governor _governor;

		public static void SetMethodContextGovenor(int numberOfMethodContextsToTrack, int logCountAllowedInAContextBeforeLimited,
			int secondsConsideredInDeterminingLogCountForLimiting, int secondsUntilNextLogAllowed)
		{
			lock (_lock)
			{
				_governor = new Governor
				{
					ContextsToTrack = numberOfMethodContextsToTrack,
					CountAllowed = logCountAllowedInAContextBeforeLimited,
					Window = TimeSpan.FromSeconds(secondsConsideredInDeterminingLogCountForLimiting),
					Pause = TimeSpan.FromSeconds(secondsUntilNextLogAllowed),
				};
			}
		}

		public static void ClearMethodContextGovenor()
		{
			lock (_lock)
			{
				_governor = null;
			}
		}

		internal static bool MayLog(string methodContext)
		{
			lock (_lock)
			{
				Governor governor = _governor;
				if (governor == null || methodContext == null)
				{
					return true;
				}
				DateTime now = DateTime.UtcNow;
				DateTime until;
				if (governor.LimitedUntil.TryGetValue(methodContext, out until))
				{
					if (now < until)
					{
						return false;
					}
					governor.LimitedUntil.Remove(methodContext);
				}
				Queue<DateTime> lines;
				if (!governor.Lines.TryGetValue(methodContext, out lines))
				{
					if (governor.Lines.Count >= governor.ContextsToTrack)
					{
						return true;
					}
					lines = new Queue<DateTime>();
					governor.Lines[methodContext] = lines;
				}
				while (lines.Count > 0 && now - lines.Peek() > governor.Window)
				{
					lines.Dequeue();
				}
				lines.Enqueue(now);
				if (lines.Count > governor.CountAllowed)
				{
					lines.Clear();
					governor.LimitedUntil[methodContext] = now + governor.Pause;
					return false;
				}
				return true;
			}
		}
	}
}
