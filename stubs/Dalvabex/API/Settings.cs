// Stand-in for the maker's library Dalvabex.API (not this product's code): user policy settings and the configuration
// commands (policy documents read and saved by category and name).
using System;
using System.Linq;
using System.Text;

namespace Dalvabex.API
{
	public enum UserPolicySettingNames
	{
		UseAllBandwidth,
		EnableTimedScanning,
		TimedScanningRange,
		ScanningIntervalMinutes,
		UserDefinedScanIntervalMins,
		BandWidthAllocationBackup,
		ClientCatalogRepoMaxSizeMB,
		UserRestoreEnabled,
		UserRestoreEnabledMessage,
		ModifiableManagedPolicyMode,
		ModifiableSelfManagedPolicy,
		MTA_DisplayStorgageRelatedIssueNotifications,
		MTA_DisplayBackupQuotaPercentageIssues,
		IsDRMOnly,
		TrialExpiryTimeInDays,
		DRMDemoTimeInDays,
		DRMDemoItemsPerHour,
		FileProtectionLogFileLocation,
		FileProtectionLogLevel,
		PrismAuthenticationType,
		MacosCoreServicesKnownLocationTags,
		DigitalFileShieldLogFileLocation,
		DigitalFileShieldLogLevel,
		AutoBubbleModeEnabled,
		DDrmMode,
		NDrmMode,
		ZkSkyServerLocation,
	}

	/// <summary>Kind of value a setting holds: Software a switch, StringLiteral a text, Numeric a number within limits.</summary>
	public enum UserSettingPolicyType
	{
		Software,
		StringLiteral,
		Numeric,
	}

	/// <summary>
	/// One user policy setting: its default (from policy), its runtime value (what applies now) and whether the device user
	/// may change it.
	/// </summary>
	public class UserPolicySetting
	{
		public string Name { get; set; }
		public UserSettingPolicyType PolicyType { get; set; }
		public bool DeviceChangable { get; set; }
		public bool BooleanRuntimeSetting { get; set; }
		public bool BooleanDefault { get; set; }
		public string StringRuntimeSetting { get; set; }
		public string StringDefault { get; set; }
		public long LongRuntimeSetting { get; set; }
		public long LongDefault { get; set; }
		public long LongMinimum { get; set; }
		public long LongMaximum { get; set; }

		public static UserPolicySetting CreateUserPolicySettingBoolean(string name, bool deviceChangable, bool userModified, bool runtimeSetting, bool defaultSetting)
		{
			return new UserPolicySetting
			{
				Name = name,
				PolicyType = UserSettingPolicyType.Software,
				DeviceChangable = deviceChangable,
				BooleanRuntimeSetting = runtimeSetting,
				BooleanDefault = defaultSetting,
			};
		}

		public static UserPolicySetting CreateUserPolicySettingString(string name, bool deviceChangable, bool userModified, string runtimeSetting, string defaultSetting)
		{
			return new UserPolicySetting
			{
				Name = name,
				PolicyType = UserSettingPolicyType.StringLiteral,
				DeviceChangable = deviceChangable,
				StringRuntimeSetting = runtimeSetting,
				StringDefault = defaultSetting,
			};
		}

		public static UserPolicySetting CreateUserPolicySettingLong(string name, bool deviceChangable, bool userModified, long runtimeSetting, long defaultSetting,
			long minimum, long maximum)
		{
			return new UserPolicySetting
			{
				Name = name,
				PolicyType = UserSettingPolicyType.Numeric,
				DeviceChangable = deviceChangable,
				LongRuntimeSetting = runtimeSetting,
				LongDefault = defaultSetting,
				LongMinimum = minimum,
				LongMaximum = maximum,
			};
		}

		public override string ToString()
		{
			switch (PolicyType)
			{
				case UserSettingPolicyType.Software:
					return string.Format("{0} = {1} (default {2})", Name, BooleanRuntimeSetting, BooleanDefault);
				case UserSettingPolicyType.StringLiteral:
					return string.Format("{0} = {1} (default {2})", Name, StringRuntimeSetting, StringDefault);
				default:
					return string.Format("{0} = {1} (default {2}, {3}..{4})", Name, LongRuntimeSetting, LongDefault, LongMinimum, LongMaximum);
			}
		}
	}

	public class UserPolicySettingList
	{
		public UserPolicySettingList()
		{
			UserPolicySettings = new UserPolicySetting[0];
		}

		public UserPolicySettingList(UserPolicySetting[] userPolicySettings)
		{
			UserPolicySettings = userPolicySettings;
		}

		public UserPolicySetting[] UserPolicySettings { get; set; }

		/// <summary>The setting of that name, or null when the list does not hold it.</summary>
		public UserPolicySetting GetUserPolicySetting(UserPolicySettingNames name)
		{
			string settingName = name.ToString();
			return UserPolicySettings == null ? null : UserPolicySettings.FirstOrDefault(s => s != null && s.Name == settingName);
		}

		public override string ToString()
		{
			var text = new StringBuilder();
			if (UserPolicySettings != null)
			{
				foreach (UserPolicySetting setting in UserPolicySettings)
				{
					text.AppendLine(setting == null ? "<null>" : setting.ToString());
				}
			}
			return text.ToString();
		}
	}

	/// <summary>Asks for the named settings.</summary>
	public class GetUserPolicySettingInput
	{
		public GetUserPolicySettingInput(string[] settingNames)
		{
		}

	}

	/// <summary>Asks for a configuration document by category and name (e.g. "Policy", "PersonalBackup").</summary>
	public class GetConfigurationInput
	{
		public GetConfigurationInput(string category, string name)
		{
			Category = category;
			Name = name;
		}

		public string Category { get; set; }
		public string Name { get; set; }
	}

	/// <summary>Outcome of reading a configuration; ConfigurationNotFound and NoConfigurationFound are one state.</summary>
	public enum GetConfigurationStatus
	{
		Success,
		ConfigurationNotFound,
		NoConfigurationFound = ConfigurationNotFound,
		FileNotExists = ConfigurationNotFound,
		ReadUpdate = Success,
	}

	public class GetConfigurationOutput
	{
		public GetConfigurationOutput(GetConfigurationStatus status, string configuration)
		{
			Status = status;
			Configuration = configuration;
		}

		public GetConfigurationStatus Status { get; set; }
		public string Configuration { get; set; }
	}

	public class SaveConfigurationInput
	{
		public SaveConfigurationInput(string category, string name, string configuration)
		{
			Category = category;
			Name = name;
			Configuration = configuration;
		}

		public string Category { get; set; }
		public string Name { get; set; }
		public string Configuration { get; set; }
	}

	/// <summary>Outcome of saving a configuration; Success and Succeeded are one state.</summary>
	public enum SaveConfigurationStatus
	{
		Success,
		Succeeded = Success,
		Fail,
	}

	public class SaveConfigurationOutput
	{
		public SaveConfigurationOutput(SaveConfigurationStatus status)
		{
			Status = status;
		}

		public SaveConfigurationStatus Status { get; set; }
	}

	public class RuleQueryInput
	{
	}

	public class RuleQueryOutput
	{
	}
}
