// Stand-in for the maker's libraries Dalvabex.API and Dalvabex.Client.Infrastructure(.ProtectionService, .Notifier,
// .Encryption) (not this product's code): the protection service's state as the client reads it.
using System;
using Dalvabex.Client.Infrastructure.Encryption;

namespace Dalvabex.API
{
	/// <summary>The device's licence state; Licensed (ClientUI files) and ADSActivated (ZenteVan files) name one state.</summary>
	public enum LocalDeviceState
	{
		NotRegistered,
		NotFullyConfigured,
		FullyConfigured,
		RestoreOnly,
		FraudConfirmed,
		ADSNotActivated,
		ADSActivated,
		Licensed = ADSActivated,
		ADSSuspended,
		ADSReset,
		ADSDeactivated,
		ADSCancelled,
	}

	public enum VaultServerState
	{
		NotReady,
		Ready,
		Responsive,
	}

	public enum MessageConnectivityStatus
	{
		ProtectionServiceStateKnown,
		Connected,
	}

	public enum ProcessingState
	{
		Idle,
		Processing,
		Aborted,
	}

	public enum TransferStatus
	{
		Idle,
		Transferring,
	}

	public enum ScannerStatus
	{
		Idle,
		Scanning,
	}

	public class ScannerContext
	{
		public ScannerStatus ScannerStatus { get; set; }
		public DateTime LastScanStartTime { get; set; }
		public DateTime LastScanEndTime { get; set; }
		public DateTime NextScheduledScanTime { get; set; }
	}

	public enum FileProcessingType
	{
		Backup,
		Encrypt,
	}

	/// <summary>The file being backed up (or encrypted) now.</summary>
	public class FileProcessingInformation
	{
		public string FileName { get; set; }
		public long FileSizeBytes { get; set; }
		public FileProcessingType FileProcessingType { get; set; }
	}

	public class TransferProcessingInformation
	{
		public double CurrentTransferSpeedBytesPerSecond { get; set; }
		public long EstimatedTransferBytesRemaining { get; set; }
		public long EstimateOfTimeRemainingBasedOnCurrentTransferSpeedSeconds { get; set; }
		public int FilesRequiringTransfer { get; set; }
	}

	/// <summary>The file being restored now.</summary>
	public class RestoreFileProcessingInformation
	{
		public string FileName { get; set; }
		public long FileSizeBytes { get; set; }
		public int NumberOfFilesProcessed { get; set; }
		public int NumberOfFilesToRestore { get; set; }
		public double PercentageComplete { get; set; }
	}

	/// <summary>Progress of the running vault erase.</summary>
	public class VaultEraseProcessingInformation
	{
		public Guid JobId { get; set; }
		public int NumberOfFilesErased { get; set; }
		public int NumberOfFilesToErase { get; set; }
	}

	/// <summary>What the device is doing about restores.</summary>
	public class CurrentActivity
	{
		public Guid CurrentlyRestoringJobId { get; set; }
		public bool IsAnAdministrativeRestore { get; set; }
		public JobStatus RestoringJobStatus { get; set; }
		public JobServerTransferStatus RestoreServerTransferStatus { get; set; }
	}

	public class CurrentClientStatus
	{
		public Guid DeviceId { get; set; }
	}

	public class ClientCodeUpdate
	{
		public bool UpdateAvailable { get; set; }
		public bool Mandatory { get; set; }
		public string UpdateVersion { get; set; }
	}

	public enum ClientMessagePriority
	{
		Diagnostic,
		High,
		SnapshotError,
	}

	/// <summary>Messages for the user, with their priorities (same order).</summary>
	public class MessageSummary
	{
		public int NumberOfMessages { get; set; }
		public string[] Messages { get; set; }
		public ClientMessagePriority[] Priorities { get; set; }
	}

	public enum DeviceLevelIssueType
	{
		Other,
		CatalogSyncStatus = 2048,
		NumFilesUploaded,
		AtRestEncryptionInitData,
		AtRestEncryptionNotInitialized,
		NeedSnapshotButNotSupported,
		SnapshotFailure,
		LowDiskSpace,
		UploadPausedOnMobileBroadband,
		LowCacheSpace,
		LastScanLimitedByQuota,
		StorageApproachingQuota,
		BackupsPausedDueToSchedule,
	}

	/// <summary>Parts of processing that an issue prevents (flags).</summary>
	[Flags]
	public enum ProcessingAspect
	{
		None = 0,
		StoreFilesInCache = 2,
	}

	public class DeviceLevelIssue
	{
		public DeviceLevelIssueType IssueType { get; set; }
		public long InfoLong1 { get; set; }
		public long InfoLong2 { get; set; }
		public ProcessingAspect ProcessingAspectsPreventedByThisIssue { get; set; }
	}

	public class DeviceLevelIssues
	{
		public DeviceLevelIssue[] Issues { get; set; }
	}

	public class IssueSummary
	{
		public int NumberOfActionableIssues { get; set; }
	}

	/// <summary>Which activity a list asks for, or which activity is new.</summary>
	public enum ActivityType
	{
		All,
		BackupActivity,
		JobActivity,
	}

	[Flags]
	public enum JobEventInformationType
	{
		None = 0,
		ProcessingInformationChangedEvent = 1,
	}

	public class JobEventInformation
	{
		public JobEventInformationType EventInformationType { get; set; }
		public Guid JobId { get; set; }
		public JobInfo JobInfo { get; set; }
	}

	public class GetAtRestEncryptionStateOutput
	{
		public AtRestEncryptionInitState InitState { get; set; }
		public AtRestEncryptionInitFailureReason FailureReason { get; set; }
	}
}

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
	/// <summary>What is in the backup catalog.</summary>
	public class CatalogSummary
	{
		public int NumberOfFilesProtected { get; set; }
		public long CurrentUsageSizeBytes { get; set; }
	}
}

namespace Dalvabex.Client.Infrastructure.Notifier
{
	/// <summary>Notification events for the user (flags).</summary>
	[Flags]
	public enum UserNotificationEventType
	{
		None = 0,
	}

}

namespace Dalvabex.Client.Infrastructure.Encryption
{
	/// <summary>State of at-rest encryption; InitComplete, Initialized and AtRestEncryptionInitialized are one state.</summary>
	public enum AtRestEncryptionInitState
	{
		NotConfigured,
		NeedsInit,
		NeedsMigration,
		InitComplete,
		Initialized = InitComplete,
		AtRestEncryptionInitialized = InitComplete,
		CompletedByOtherProcess,
		CompletedPreviously,
		IncorrectInstallationApplicationPath,
	}

	public enum AtRestEncryptionInitFailureReason
	{
		None,
		Unknown,
		AtRestEncryptionSucceeded,
		PresentationLayerUiGenerationError,
		NuiLoadFailure,
		SdkLoadFailure,
		InvalidPassword,
		ConfigCantBeSaved,
		NoDRMUsersAvailable,
	}
}

namespace Dalvabex.Client.Infrastructure
{
	/// <summary>How current the protection is; Current and Good are one level, High and Bad are one level.</summary>
	public enum ProtectionStatusLevel
	{
		Unknown,
		Current,
		Good = Current,
		Moderate,
		High,
		Bad = High,
	}
}
