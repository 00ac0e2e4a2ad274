// Stand-in for the maker's libraries Dalvabex.API and Dalvabex.Common.Infrastructure.Messaging.Restore (not this
// product's code): backup activity, restore and vault-erase jobs, their file lists and the restore / vault-erase request.
using System;
using System.Text;

namespace Dalvabex.API
{
	/// <summary>Job states; CANCELED, Canceled and Cancelled are one state, Done and Completed are one state.</summary>
	public enum JobStatus
	{
		SubmissionPending,
		Queued,
		QueuedUsmtProcessing,
		Started,
		ActiveForActivity,
		ActiveVaultToComputer,
		ActiveVaultToDrive,
		ActiveProtectedApplicationData,
		Suspended,
		AtSourceLimit,
		AtTargetLimit,
		Aborted,
		Paused_Service_Stopping,
		Completed,
		Done = Completed,
		Completed_with_error,
		Failed,
		Canceled,
		CANCELED = Canceled,
		Cancelled = Canceled,
		CanceledFileIssues,
		CanceledUsmt,
		CanceledQnd,
		CanceledMsp,
	}

	public enum JobType
	{
		Restore,
		Vaulterase,
	}

	public enum JobServerTransferStatus
	{
		NoTransferRequired,
		PrepareForTransfer,
		Downloading,
		Completed,
	}

	public class JobInfo
	{
		public Guid JobId { get; set; }
		public JobType JobType { get; set; }
		public JobStatus JobStatus { get; set; }
		public JobServerTransferStatus ServerTransferStatus { get; set; }
		public DateTime StartDateTime { get; set; }
		public DateTime StartTimeUtc { get; set; }
		public DateTime EndTimeUtc { get; set; }
		public int NumberOfFiles { get; set; }
		public int NumberOfSuccessfullFiles { get; set; }
		public int NumberOfFailedFiles { get; set; }
		public long TotalFilesSize { get; set; }
		public long BlockBytes { get; set; }
		public long SignatureBytes { get; set; }
		public bool IsAnAdministrativeRestoreJob { get; set; }
		public bool IsAnAdministrativeRestoreJobForAnotherDevice { get; set; }
	}

	public enum ProcessingSetStatus
	{
		InProgress,
		Completed,
		Failed,
	}

	public enum ScanStatus
	{
		Scanned,
	}

	/// <summary>One backup run.</summary>
	public class ProcessingSet
	{
		public Guid Id { get; set; }
		public ProcessingSetStatus ProcessingSetStatus { get; set; }
		public ScanStatus ScanStatus { get; set; }
		public bool IsAProtectionConfirmationProcessingSet { get; set; }
		public DateTime StartDateTime { get; set; }
		public DateTime EndProcessingTimeUtc { get; set; }
		public int NumberOfScannedFilesToProcess { get; set; }
		public int NumberOfNewFilesProcessed { get; set; }
		public int NumberOfChangedFilesProcessed { get; set; }
		public int NumberOfFailedFiles { get; set; }
		public int NumberOfIssues { get; set; }
		public long BlockBytesUploaded { get; set; }
		public long SignatureBytesUploaded { get; set; }
	}

	/// <summary>Activity of the given type between two times, at most MaximumNumberOfEntries of each kind.</summary>
	public class ActivityRequestMessage
	{
		public ActivityRequestMessage(ActivityType activityType, JobStatus jobStatus,
			DateTime startTimeUtc, DateTime endTimeUtc, int maximumNumberOfEntries)
		{
			ActivityType = activityType;
			JobStatus = jobStatus;
			StartTimeUtc = startTimeUtc;
			EndTimeUtc = endTimeUtc;
			MaximumNumberOfEntries = maximumNumberOfEntries;
		}

		public ActivityType ActivityType { get; set; }
		public JobStatus JobStatus { get; set; }
		public DateTime StartTimeUtc { get; set; }
		public DateTime EndTimeUtc { get; set; }
		public int MaximumNumberOfEntries { get; set; }
	}

	public enum QueryOutcome
	{
		Succeeded,
	}

	public class ActivityMessage
	{
		public QueryOutcome BackupActivityQuerySuceeded { get; set; }
		public QueryOutcome JobActivityQuerySuceeded { get; set; }
		public bool MoreBackupActivityExistsInTheTimePeriod { get; set; }
		public bool MoreJobActivityExistsInTheTimePeriod { get; set; }
		public ProcessingSet[] BackupProcessingSet { get; set; }
		public JobInfo[] JobActivityList { get; set; }
	}

	/// <summary>Files of one job (or backup run), from StartIndex, at most MaximumNumberOfFiles.</summary>
	public class JobFileListQuery
	{
		public JobFileListQuery(Guid jobId, int startIndex, int maximumNumberOfFiles)
		{
			JobId = jobId;
			StartIndex = startIndex;
			MaximumNumberOfFiles = maximumNumberOfFiles;
		}

		public Guid JobId { get; set; }
		public int StartIndex { get; set; }
		public int MaximumNumberOfFiles { get; set; }
	}

	public enum JobFileListQueryResult
	{
		Succeeded,
		JobNotFound,
	}

	/// <summary>Backup file states; Succeeded and Successful are one state.</summary>
	public enum FileProcessingStatus
	{
		Waiting,
		InProgress,
		Successful,
		Succeeded = Successful,
		SuccessfulServerError,
		SuccessfulErrorAccessingFile,
		Failed,
		Skipped,
		NotProcessed,
		NotProcessedAndTooLarge,
		NotProcessedAndInaccessible,
		NotAccessible,
		VaultErased,
		FileReadFromAVaultShadow,
		GeneralFailureScanFailed,
		GeneralFailureDataPreprocessingFailedOrNotEnoughDataInTheFile,
		GeneralFailureServerError,
		GeneralFailureIndexingFailed,
		NotSupportedBadFormat,
		NotProccessedMsgBackupStream,
	}

	/// <summary>A file of a backup run; its folder is Locations[LocationPathIndex] of the list.</summary>
	public class FileProcessingEntry
	{
		public long ClientFileInstanceNumber { get; set; }
		public string FileName { get; set; }
		public long FileSizeBytes { get; set; }
		public int LocationPathIndex { get; set; }
		public FileProcessingStatus ProcessingStatus { get; set; }
	}

	public class FileProcessingJobListMessage
	{
		public JobFileListQueryResult QueryResult { get; set; }
		public string[] Locations { get; set; }
		public FileProcessingEntry[] Files { get; set; }
		public bool MoreFilesExists { get; set; }
	}

	public enum RestoreActionOutcome
	{
		None,
		Successful,
		SuccessfulWithBlockZeroedOut,
		RestorationNotPerformed,
		NotProcessed,
		NotProcessedForceTerminatedRestoreJob,
		NotProcessedJobAborted,
		NotProcessedVssSnapshotNotAvailable,
		RestorationFileReadError,
		RestorationNotPerformedFileNameNotAllowed,
		RestorationNotPerformedInsufficientFileCopyingPermissions,
		RestorationNotPerformedFileNotFound,
		RestorationNotPerformedInvalidFilePath,
		RestorationNotPerformedUploadingBlocksToVaultFailed,
		RestorationNotPerformedExcludedByFileReplacementRules,
		RestorationNotPerformedSandobxProcessMadeUnsafeCall,
		RestorationNotPerformedSafeProcessEnteredErrorState,
		RestorationFailedAREServiceRestartRequired,
		RestorationFailedUnsupportedAREDestination,
		RestorationFailedSparseFilesNotSupported,
		RestorationFailedUnsupportedBackupStreamType,
		RestorationFailedAREEncryptionOfRestoredFileFailed,
		RestorationFailedBlocksUploadingFromASuspendedOrCancelledRdn,
		RestorationNotPerformedWriteError,
		RestorationNotPerformedInsufficientDiskSpace,
	}

	public class RestoreProcessingEntry
	{
		public long ClientFileInstanceNumber { get; set; }
		public string FilePath { get; set; }
		public string OriginalFilePath { get; set; }
		public long FileSizeBytes { get; set; }
		public RestoreActionOutcome RestoreActionOutcome { get; set; }
	}

	public class RestoreJobListMessage
	{
		public JobFileListQueryResult QueryResult { get; set; }
		public JobStatus JobStatus { get; set; }
		public RestoreProcessingEntry[] Files { get; set; }
		public bool MoreFilesExists { get; set; }
	}

	public enum VaultEraseOutcome
	{
		NotErasedFileNotVaultFile,
		SuccessfullyErasedFromServerAndVaultShadow,
		NotErasedFailedToComunicateWithServer,
		NotErasedFileNotInVault,
		NotErasedUserCanceledJob,
	}

	public class VaultEraseProcessingEntry
	{
		public long ClientFileInstanceNumber { get; set; }
		public string FilePath { get; set; }
		public long FileSizeBytes { get; set; }
		public VaultEraseOutcome VaultEraseActionOutcome { get; set; }
	}

	public class VaultEraseJobListMessage
	{
		public JobFileListQueryResult QueryResult { get; set; }
		public VaultEraseProcessingEntry[] Files { get; set; }
		public bool MoreFilesExists { get; set; }
	}

}

namespace Dalvabex.Common.Infrastructure.Messaging.Restore
{
	using Dalvabex.API;

	/// <summary>What to do with an existing file of the same name at the destination.</summary>
	public enum FileReplacementRules
	{
		ArchiveExistingFiles,
		AlterNameForExistingFiles,
	}

	public enum RestoreLocationRules
	{
		RestoreInPlace,
		RestoreInAlternateLocation,
	}

	[Flags]
	public enum LocationActionStatus
	{
		None = 0,
		IsRootCrossPlatformPath = 1,
	}

	/// <summary>A selected catalog location and where and how to restore (or erase) it.</summary>
	public class LocationSelection
	{
		public LocationSelection(int locationNumber, LocationType locationType, bool selected)
		{
			LocationNumber = locationNumber;
			LocationType = locationType;
		}

		public int LocationNumber { get; set; }
		public LocationType LocationType { get; set; }
		public string AlternateLocation { get; set; } = string.Empty;
		public string AlternateLocationPostFix { get; set; } = string.Empty;
		public FileReplacementRules FileReplacementRules { get; set; }
		public RestoreLocationRules RestoreLocationRules { get; set; }
		public LocationActionStatus LocationActionStatus { get; set; }
	}

	public class LocationSpaceSelection
	{
		public LocationSelection[] RootLocations { get; set; }
	}

	/// <summary>A restore or vault-erase job request; Id names the job once submitted.</summary>
	public class RestoreOrVaultEraseRequest
	{
		public RestoreOrVaultEraseRequest()
		{
			Id = Guid.NewGuid();
		}

		public RestoreOrVaultEraseRequest(LocationSpaceSelection locationSpaceSelection, string ownerName)
			: this()
		{
			LocationSpaceSelection = locationSpaceSelection;
			OwnerName = ownerName;
		}

		public Guid Id { get; set; }
		public LocationSpaceSelection LocationSpaceSelection { get; set; }
		public string OwnerName { get; set; }
		public DateTime RestoreTimeUtc { get; set; }
		public bool IncludeDeletedFiles { get; set; }
		public bool RestoreFileFromFirstBackupAfterTheDateChosen { get; set; }

		public override string ToString()
		{
			var text = new StringBuilder();
			text.AppendFormat("Id = {0}; Owner = {1}; RestoreTimeUtc = {2:o}; IncludeDeletedFiles = {3}; Locations =", Id, OwnerName, RestoreTimeUtc, IncludeDeletedFiles);
			if (LocationSpaceSelection != null && LocationSpaceSelection.RootLocations != null)
			{
				foreach (LocationSelection selection in LocationSpaceSelection.RootLocations)
				{
					text.AppendFormat(" {0} -> {1}", selection.LocationNumber, selection.AlternateLocation);
				}
			}
			return text.ToString();
		}
	}

	public class VerifyServiceCanWriteToLocationInput
	{
		public VerifyServiceCanWriteToLocationInput(string pathToWrite)
			: this(pathToWrite, true)
		{
		}

		public VerifyServiceCanWriteToLocationInput(string pathToWrite, bool pathMustExist)
		{
			PathToWrite = pathToWrite;
			PathMustExist = pathMustExist;
		}

		public string PathToWrite { get; set; }
		public bool PathMustExist { get; set; }
	}

	public enum ServiceCannotWriteReasons
	{
		Success,
		PathDoesNotExist,
		AccessDenied,
	}

	public class VerifyServiceCanWriteToLocationOutput
	{
		public VerifyServiceCanWriteToLocationOutput(bool serviceCanWrite, ServiceCannotWriteReasons reason)
		{
			ServiceCanWrite = serviceCanWrite;
			Reason = reason;
		}

		public bool ServiceCanWrite { get; set; }
		public ServiceCannotWriteReasons Reason { get; set; }
	}
}
