// Stand-in for the maker's libraries Dalvabex.Client.Infrastructure.Configuration and Dalvabex.Common.Messaging
// (not this product's code): the client's settings classes, read through DalvabexConfiguration with these defaults.
using Dalvabex.API;

namespace Dalvabex.Client.Infrastructure.Configuration
{
	/// <summary>"ClientSettings" / "ClientPolicySettings".</summary>
	public class ClientPolicySetting
	{
		/// <summary>How long the client waits for the protection service to answer a command.</summary>
		public int ClientTimeoutWaitForIpcSeconds { get; set; } = 30;
	}

	/// <summary>"UserInterface" / "Settings".</summary>
	public class ClientUISettings
	{
		public int LimitOfFilesToShowInCatalogBrowser { get; set; } = 1000;
		public int LimitOfFilesToShowInJobDetailsDialog { get; set; } = 500;
		public int NumberOfIssuesToDisplayInIssueList { get; set; } = 100;
		public int NumberOfJobsToDisplayInRecentActivity { get; set; } = 20;
		public long FileSizeMinBytesToShowPercentProcessed { get; set; } = 10 * 1024 * 1024;
		public long MinutesSinceLastCompleteBackupForCurrentStatus { get; set; } = 24 * 60;
		public long MinutesSinceLastCompleteBackupForModerateStatus { get; set; } = 7 * 24 * 60;
	}

	/// <summary>"Policy" / "ClientLocalSettings".</summary>
	public class ClientLocalConfiguration
	{
		public bool HasDismissedHybridPolicyMessage { get; set; }
		public bool HideFdaInstructionsMac { get; set; }
	}

	/// <summary>"Resources" / "ResourcePolicy".</summary>
	public class ResourceConfiguration
	{
		public string CultureInfoName { get; set; } = "en-US";
		public int SideBySideInstallerNumber { get; set; }
	}
}

namespace Dalvabex.Common.Messaging
{
	/// <summary>"UserInterface" / "Restore": the dates offered for point-in-time restores.</summary>
	public class RestoreSettings
	{
		public PointInTimeRestoreDate[] RestoreDates { get; set; }
	}
}
