// Stand-in for the maker's libraries Dalvabex.Common.Infrastructure and .Configuration (configuration part; not this
// product's code): settings are read from and written to one JSON file, {"Category": {"Name": value}}, in the client's
// shared folder; a setting that is missing or unreadable gives the caller's default.
using System;
using System.Collections.Generic;
using System.IO;
using Dalvabex.Common.Infrastructure.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Common.Infrastructure
{
	/// <summary>The client's folders: under %ZENTEVAN_HOME% if set, else under the user's local application data.</summary>
	public static class DalvabexClient
	{
		public const string HomeVariable = "ZENTEVAN_HOME";

		public static class Folders
		{
			public static string RootFolder
			{
				get
				{
					string home = Environment.GetEnvironmentVariable(HomeVariable);
					if (!string.IsNullOrEmpty(home))
					{
						return home;
					}
					return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenteVan");
				}
			}

			public static string SharedFolder
			{
				get { return Path.Combine(RootFolder, "Shared"); }
			}

			public static string DatabasesFolder
			{
				get { return Path.Combine(RootFolder, "Databases"); }
			}

			public static string LogsFolder
			{
				get { return Path.Combine(RootFolder, "Logs"); }
			}
		}

		/// <summary>The name of the user who owns this client session.</summary>
		public static string GetOwnerName()
		{
			return Environment.UserName;
		}
	}

	public delegate void ConfigurationModifiedEventHandler<T>(object sender, ConfigurationModificationEventArgs<T> args);

	public class ConfigurationModificationEventArgs<T> : EventArgs
	{
		public ConfigurationModificationEventArgs(T oldValue, T newValue)
		{
			NewValue = newValue;
		}

		public T NewValue { get; private set; }
	}

	/// <summary>A setting that follows changes: updating it (here or through ConfigurationHelper) raises ConfigurationModified.</summary>
	internal interface IDynamicConfiguration
	{
		string Category { get; }
		string Name { get; }
		void Reload();
	}

	public class Configuration<T> : IDynamicConfiguration
	{
		private readonly T _defaultValue;

		internal Configuration(string category, string name, T defaultValue)
		{
			Category = category;
			Name = name;
			_defaultValue = defaultValue;
			Value = DalvabexConfiguration.GetConfiguration(category, name, defaultValue);
		}

		public string Category { get; private set; }
		public string Name { get; private set; }
		public T Value { get; private set; }

		public event ConfigurationModifiedEventHandler<T> ConfigurationModified;

		public ConfigurationUpdateResult UpdateConfiguration(LoggingContext loggingContext, T value, string logicalName, bool createIfMissing)
		{
			return ConfigurationHelper.UpdateConfiguration(loggingContext, Category, Name, value, createIfMissing, logicalName, true);
		}

		void IDynamicConfiguration.Reload()
		{
			T oldValue = Value;
			Value = DalvabexConfiguration.GetConfiguration(Category, Name, _defaultValue);
			ConfigurationModified?.Invoke(this, new ConfigurationModificationEventArgs<T>(oldValue, Value));
		}
	}

	public static class DalvabexConfiguration
	{
		private static readonly object _lock = new object();
		private static readonly List<WeakReference> _dynamicConfigurations = new List<WeakReference>();

		public static string SettingsFilePath
		{
			get { return Path.Combine(DalvabexClient.Folders.SharedFolder, "Settings.json"); }
		}

		/// <summary>Reads setting <paramref name="name"/> of <paramref name="category"/>; the default if it is missing or unreadable.</summary>
		public static T GetConfiguration<T>(string category, string name, T defaultValue)
		{
			try
			{
				JToken token = ReadSettings()[category]?[name];
				if (token == null || token.Type == JTokenType.Null)
				{
					return defaultValue;
				}
				return token.ToObject<T>();
			}
			catch (JsonException)
			{
				return defaultValue;
			}
			catch (IOException)
			{
				return defaultValue;
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}
		}

		public static Configuration<T> GetDynamicConfiguration<T>(string category, string name, T defaultValue)
		{
			var configuration = new Configuration<T>(category, name, defaultValue);
			lock (_lock)
			{
				_dynamicConfigurations.RemoveAll(w => !w.IsAlive);
				_dynamicConfigurations.Add(new WeakReference(configuration));
			}
			return configuration;
		}

		internal static JObject ReadSettings()
		{
			lock (_lock)
			{
				string path = SettingsFilePath;
				if (!File.Exists(path))
				{
					return new JObject();
				}
				return JObject.Parse(File.ReadAllText(path));
			}
		}

		internal static void WriteSetting(string category, string name, object value)
		{
			lock (_lock)
			{
				JObject settings;
				try
				{
					settings = ReadSettings();
				}
				catch (JsonException)
				{
					settings = new JObject();
				}
				JObject section = settings[category] as JObject;
				if (section == null)
				{
					section = new JObject();
					settings[category] = section;
				}
				section[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
				Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
				File.WriteAllText(SettingsFilePath, settings.ToString(Formatting.Indented));
			}
		}

		internal static void NotifyModified(string category, string name)
		{
			var targets = new List<IDynamicConfiguration>();
			lock (_lock)
			{
				foreach (WeakReference reference in _dynamicConfigurations)
				{
					var target = reference.Target as IDynamicConfiguration;
					if (target != null)
					{
						targets.Add(target);
					}
				}
			}
			foreach (IDynamicConfiguration configuration in targets)
			{
				if (configuration.Category == category && configuration.Name == name)
				{
					configuration.Reload();
				}
			}
		}
	}
}

namespace Dalvabex.Common.Infrastructure.Configuration
{
	public enum ConfigurationUpdateResult
	{
		Undefined,
		LocalUserConfigFileUpdated,
		LocalSharedConfigFileUpdated,
		LocalConfigCanNotBeWritten,
		LocalSecretsFileCanNotBeWritten,
		ErrorUpdatingConfigurationInLocalSecretsFile,
	}

	public static class ConfigurationHelper
	{
		public const string LOCAL_SHARED_SETTINGS_LOGICAL_NAME = "Local Shared Settings";

		/// <summary>Writes a setting into the settings file and tells the dynamic configurations that follow it.</summary>
		public static ConfigurationUpdateResult UpdateConfiguration<T>(LoggingContext loggingContext, string category, string name, T value,
			bool createIfMissing, string logicalName, bool notify)
		{
			try
			{
				if (!createIfMissing && DalvabexConfiguration.ReadSettings()[category]?[name] == null)
				{
					return ConfigurationUpdateResult.Undefined;
				}
				DalvabexConfiguration.WriteSetting(category, name, value);
			}
			catch (IOException)
			{
				return ConfigurationUpdateResult.LocalConfigCanNotBeWritten;
			}
			catch (UnauthorizedAccessException)
			{
				return ConfigurationUpdateResult.LocalConfigCanNotBeWritten;
			}
			if (notify)
			{
				DalvabexConfiguration.NotifyModified(category, name);
			}
			return logicalName == LOCAL_SHARED_SETTINGS_LOGICAL_NAME
				? ConfigurationUpdateResult.LocalSharedConfigFileUpdated
				: ConfigurationUpdateResult.LocalUserConfigFileUpdated;
		}
	}
}
