/*
 * Defines the messages the brain layer sends to the UI, each turning its properties into a JSON
 * payload under camelCase keys. Most message classes write their fields into the inherited Data
 * object inside a DataPayload getter and then return the base getter's result, while two build
 * their own type/data envelope instead. UpdateRecentActivityDetailMessage hands its result body to
 * an IDetailResultInternals implementation. The processing-set, restore and vault-erase variants
 * each turn per-file entries into a files array, map each file outcome to a status key, and send
 * an empty filename with a private flag for paths recorded as "?". ConfirmRestorabilityMessage
 * also offers a static helper that builds a not-restorable message and dispatches it through a
 * brain.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Messaging;
using Newtonsoft.Json;
using ui.brain.Messages;
using ui.brain.Brains;
using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// Carries the current settings together with the recommended defaults and a permission flag
    /// per setting, so the UI can show each value and whether its control may be edited.
    /// </summary>
    public class SetSettingsAndDefaultsMessage : BaseBrainUIMessage
    {
        /// <summary>
        /// Choices offered for the frequency setting; must be non-null, because DataPayload calls
        /// ForEach on it without a check.
        /// </summary>
        public List<int> Frequencies { get; set; }
        public int RecommendedFrequency { get; set; }
        public int Frequency { get; set; }
        public bool UserCanChangeFrequency { get; set; }
        public bool UseAllBandwidth { get; set; }
        public bool UseAllBandwidthIsRecommended { get; set; }
        public bool UserCanEditBandwidth { get; set; }
        public bool BackupScheduleEnabled { get; set; }
        public bool UserCanEnableScheduling { get; set; }
        /// <summary>
        /// Schedule times are passed through as strings unchanged; no parsing or format check
        /// happens here.
        /// </summary>
        public string ScheduledStartTime { get; set; }
        public string ScheduledEndTime { get; set; }
        public string DefaultStartTime { get; set; }
        public string DefaultEndTime { get; set; }
        public bool UserCanChangeScheduleTimes { get; set; }

        public SetSettingsAndDefaultsMessage()
            : base(MessageType.SET_SETTINGS_AND_DEFAULTS)
        {
        }

        /// <summary>
        /// Each read writes the same keys into Data by indexer, so reading the payload again
        /// overwrites the earlier values rather than adding to them.
        /// </summary>
        protected override JObject DataPayload
        {
            get
            {
                // Builds a new JArray on every read, so later changes to Frequencies show up in
                // the next payload; an empty list yields an empty array.
                var frequencies = new JArray();
                Frequencies.ForEach(f => frequencies.Add(f));
                Data["frequencies"] = frequencies;

                Data["recommendedFrequency"] = RecommendedFrequency;
                Data["frequency"] = Frequency;
                Data["userCanChangeFrequency"] = UserCanChangeFrequency;
                Data["useAllBandwidth"] = UseAllBandwidth;
                Data["useAllBandwidthIsRecommended"] = UseAllBandwidthIsRecommended;
                Data["userCanEditBandwidth"] = UserCanEditBandwidth;
                Data["backupScheduleEnabled"] = BackupScheduleEnabled;
                Data["userCanEnableScheduling"] = UserCanEnableScheduling;
                Data["scheduledStartTime"] = ScheduledStartTime;
                Data["scheduledEndTime"] = ScheduledEndTime;
                Data["defaultStartTime"] = DefaultStartTime;
                Data["defaultEndTime"] = DefaultEndTime;
                Data["userCanChangeScheduleTimes"] = UserCanChangeScheduleTimes;

                // All keys are written into Data first, and only then is the base getter called
                // and its result returned.
                return base.DataPayload;
            }
        }
    }

    /// <summary>
    /// Reports files that have issues, with a file limit and a flag telling the UI that more such
    /// files exist than were sent.
    /// </summary>
    public class UpdateFileIssuesMessage : BaseBrainUIMessage
    {
        public bool MoreFilesAvailable { get; set; }
        public int FileLimit { get; set; }
        public string ErrorMessage { get; set; }
        public List<FileIssue> FilesWithIssues { get; set; }

        public UpdateFileIssuesMessage()
            : base(MessageType.UPDATE_FILE_ISSUES)
        {
        }

        /// <summary>
        /// Returns false, opting this message out of the base SuppressIfPossible behaviour; the
        /// same override appears on the other messages below that return false.
        /// </summary>
        public override bool SuppressIfPossible
        {
            get
            {
                return false;
            }
        }

        protected override JObject DataPayload
        {
            get
            {
                // A null FilesWithIssues is allowed here and produces an empty files array, unlike
                // the frequency list in the settings message.
                var files = new JArray();

                if (FilesWithIssues != null)
                {
                    FilesWithIssues.ForEach(fwi =>
                    {
                        JObject fileObject = new JObject();

                        // Starts from the directory part, which is joined with the file name below
                        // unless either part is "?".
                        string filename = fwi.DeviceFile.FilePath;

                        bool privateFile = false;
                        // If either part is "?", the entry is marked private and filename keeps
                        // the raw FilePath, which is "?" or, when only the name is "?", the real
                        // directory. Otherwise FilePath "C:\Docs" with Filename "a.txt" gives
                        // "C:\Docs\a.txt", and a null FilePath gives just "a.txt".
                        if ((filename == "?") || (fwi.DeviceFile.Filename == "?"))
                            privateFile = true;
                        else
                            filename = filename == null ? fwi.DeviceFile.Filename : Path.Combine(filename, fwi.DeviceFile.Filename);

                        fileObject["filename"] = filename;
                        fileObject["filenamePrivate"] = privateFile;
                        fileObject["issueNumber"] = fwi.IssueNumber;
                        fileObject["fileLocationNumber"] = fwi.DeviceFile.LocationNumber;
                        fileObject["issueCategory"] = fwi.FileIssueCategory.ToString();
                        // The "o" round-trip format keeps full sub-second precision and marks a
                        // UTC-kind value with a trailing Z.
                        fileObject["issueTimeUTC"] = fwi.IssueTimeUtc.ToString("o");
                        fileObject["actionable"] = fwi.Actionable;
                        files.Add(fileObject);
                    });
                }

                // ErrorMessage is written even when null, in which case the key holds a JSON null.
                Data["moreFilesAvailable"] = MoreFilesAvailable;
                Data["fileLimit"] = FileLimit;
                Data["files"] = files;
                Data["errorMessage"] = ErrorMessage;

                return base.DataPayload;
            }
        }
    }

    /// <summary>
    /// Answers a request for one recent activity's details: the id and success flag always, then
    /// either a result object built by the injected internals or an error message.
    /// </summary>
    public class UpdateRecentActivityDetailMessage : BaseBrainUIMessage
    {
        public string Id { get; set; }
        public string Error { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// May be null; a successful reply then carries no result key at all.
        /// </summary>
        private IDetailResultInternals _resultInternals;

        public UpdateRecentActivityDetailMessage(IDetailResultInternals resultInternals)
            : base(MessageType.UPDATE_RECENT_ACTIVITY_DETAILS)
        {
            _resultInternals = resultInternals;
        }

        public override bool SuppressIfPossible
        {
            get
            {
                return false;
            }
        }

        protected override JObject DataPayload
        {
            get
            {
                Data["id"] = Id;
                Data["success"] = Success;

                // At most one of result or errorMessage is sent: result on success, and
                // errorMessage on failure only when Error is non-empty, so a failure with no text
                // sends just id and success.
                if (Success)
                {
                    if (_resultInternals != null)
                    {
                        JObject result = new JObject();
                        // The internals fill the fresh object in place; each SetResult
                        // implementation below decides which keys it adds.
                        _resultInternals.SetResult(result);
                        Data["result"] = result;
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(Error))
                    {
                        Data["errorMessage"] = Error;
                    }
                }

                return base.DataPayload;
            }
        }
    }

    /// <summary>
    /// Supplies detail for a backup processing set. Each file row's path is rebuilt from a shared
    /// table of base directories, and set-level totals are added to the result.
    /// </summary>
    public class ProcessingSetInternals : IDetailResultInternals
    {
        public ProcessingSet ProcessingSet { get; set; }
        /// <summary>
        /// Defaults to an empty list so SetResult can iterate without a null check; ProcessingSet
        /// and Locations have no default and must be set before SetResult runs.
        /// </summary>
        public List<FileProcessingEntry> Files { get; set; } = new List<FileProcessingEntry>();
        /// <summary>
        /// Base directories shared by the file entries; each entry refers to one by
        /// LocationPathIndex, which must be in range.
        /// </summary>
        public string[] Locations { get; set; }
        public bool MoreAvailable { get; set; }

        public void SetResult(JObject result)
        {
            JArray files = new JArray();

            Files.ForEach(f =>
            {
                // For example, Locations {"C:\Docs", "?"} with index 0 and FileName "a.txt" give
                // "C:\Docs\a.txt", while index 1 gives an empty filename with filenamePrivate
                // true.
                string baseDir = Locations[f.LocationPathIndex];
                bool privateFile = IsPrivate(baseDir);
                files.Add(new JObject
                {
                    ["filename"] = (privateFile ? String.Empty : Path.Combine(baseDir, f.FileName)),
                    ["clientFileInstanceNumber"] = f.ClientFileInstanceNumber,
                    ["size"] = f.FileSizeBytes,
                    ["status"] = FormatFileStatus(f),
                    ["filenamePrivate"] = privateFile
                });
            });
            
            result["status"] = ProcessingSet.ProcessingSetStatus.ToString();
            result["startTime"] = ProcessingSet.StartDateTime.ToString("o");
            // An unset end time (DateTime.MinValue) is sent as DateTime.MaxValue, so the UI
            // receives the largest date rather than the smallest.
            result["endTime"] = ((ProcessingSet.EndProcessingTimeUtc == DateTime.MinValue) ? DateTime.MaxValue : ProcessingSet.EndProcessingTimeUtc).ToString("o");
            result["numNewFiles"] = ProcessingSet.NumberOfNewFilesProcessed;
            result["numChangedFiles"] = ProcessingSet.NumberOfChangedFilesProcessed;
            // Upload size is the sum of the two byte counters; for example, 1000 block bytes and
            // 200 signature bytes give 1200.
            result["uploadSize"] = ProcessingSet.BlockBytesUploaded + ProcessingSet.SignatureBytesUploaded;

            result["moreAvailable"] = MoreAvailable;
            result["files"] = files;
        }

        /// <summary>
        /// Only the exact string "?" counts as private; null or empty directories are not private.
        /// </summary>
        private bool IsPrivate(string filePath)
        {
            bool privateFile = false;
            if (filePath == "?")
                privateFile = true;
            return privateFile;
        }

        /// <summary>
        /// Collapses processing outcomes into four status keys: processed, in vault, pending and
        /// unavailable. NotProcessedAndTooLarge and the Successful-with-error outcomes count as
        /// processed, while the listed failure cases and any outcome not named here fall through to
        /// unavailable.
        /// </summary>
        private string FormatFileStatus(FileProcessingEntry fileProcessingEntry)
        {
            switch (fileProcessingEntry.ProcessingStatus)
            {
                case FileProcessingStatus.Successful:
                case FileProcessingStatus.SuccessfulServerError:
                case FileProcessingStatus.SuccessfulErrorAccessingFile:
                case FileProcessingStatus.NotProcessedAndTooLarge:
                    return "JobDetailsDialog_FileListStatus_Processed";
                case FileProcessingStatus.VaultErased:
                    return "JobDetailsDialog_FileListStatus_InVault";
                case FileProcessingStatus.NotProcessed:
                    return "JobDetailsDialog_FileListStatus_Pending";
                case FileProcessingStatus.NotAccessible:
                case FileProcessingStatus.NotProcessedAndInaccessible:
                case FileProcessingStatus.FileReadFromAVaultShadow:
                case FileProcessingStatus.GeneralFailureScanFailed:
                case FileProcessingStatus.GeneralFailureDataPreprocessingFailedOrNotEnoughDataInTheFile:
                case FileProcessingStatus.GeneralFailureServerError:
                case FileProcessingStatus.GeneralFailureIndexingFailed:
                case FileProcessingStatus.NotSupportedBadFormat:
                case FileProcessingStatus.NotProccessedMsgBackupStream:
                default:
                    return "JobDetailsDialog_FileListStatus_Unavailable";
            }
        }

    }

    /// <summary>
    /// Supplies detail for a restore job; the shape of each file row depends on whether original
    /// file names are known.
    /// </summary>
    public class RestoreJobInternals : IDetailResultInternals
    {
        public JobInfo JobInfo { get; set; }
        public List<RestoreProcessingEntry> Files { get; set; }
        public bool MoreAvailable { get; set; }
        /// <summary>
        /// Used only to pick per-file status keys; the top-level status comes from
        /// JobInfo.JobStatus instead, so both must be set and they can differ.
        /// </summary>
        public JobStatus JobStatus { get; set; }

        /// <summary>
        /// When true, each row carries restoredFilename and originalFilename keys, each with its
        /// own private flag; when false, each row carries a single filename key, as the other
        /// detail kinds do.
        /// </summary>
        public bool HasOriginalFileNames { get; set; }

        public void SetResult(JObject result)
        {
            JArray files = new JArray();
            Files.ForEach(f =>
            {
                // Privacy is judged per path, so the restored and original names of one file can
                // be private independently.
                bool restoredFileNamePrivate = IsPrivate(f.FilePath);
                if (HasOriginalFileNames)
                {
                    bool originalFilenamePrivate = IsPrivate(f.OriginalFilePath);
                    files.Add(new JObject
                    {
                        ["restoredFilename"] = (restoredFileNamePrivate ? String.Empty : f.FilePath),
                        ["restoredFilenamePrivate"] = restoredFileNamePrivate,
                        ["size"] = f.FileSizeBytes,
                        ["status"] = FormatFileStatus(f),
                        ["originalFilename"] = (originalFilenamePrivate ? String.Empty : f.OriginalFilePath),
                        ["originalFilenamePrivate"] = originalFilenamePrivate,
                        ["clientFileInstanceNumber"] = f.ClientFileInstanceNumber
                    });
                }
                else
                {
                    files.Add (new JObject
                    {
                        ["filename"] = (restoredFileNamePrivate ? String.Empty : f.FilePath),
                        ["filenamePrivate"] = restoredFileNamePrivate,
                        ["size"] = f.FileSizeBytes,
                        ["status"] = FormatFileStatus(f),
                        ["clientFileInstanceNumber"] = f.ClientFileInstanceNumber
                    });
                }
            });
            
            result["status"] = JobInfo.JobStatus.ToString();
            result["startTime"] = JobInfo.StartDateTime.ToString("o");
            // Besides an unset end time, a job whose status is Queued also reports
            // DateTime.MaxValue as its end, whatever EndTimeUtc holds.
            result["endTime"] = ((JobInfo.EndTimeUtc == DateTime.MinValue || JobInfo.JobStatus == JobStatus.Queued) ? DateTime.MaxValue : JobInfo.EndTimeUtc).ToString("o");
            result["numFiles"] = JobInfo.NumberOfFiles;
            result["diskSize"] = JobInfo.TotalFilesSize;
            // Downloaded size adds block and signature bytes; for example, 5000 and 300 give 5300.
            result["downloadedSize"] = JobInfo.BlockBytes + JobInfo.SignatureBytes;

            result["moreAvailable"] = MoreAvailable;
            result["files"] = files;
        }

        /// <summary>
        /// Maps a file's restore outcome to a status key. For outcomes meaning the file was not
        /// reached, it consults the job status, so such a file is shown in terms of how the job
        /// ended.
        /// </summary>
        private string FormatFileStatus(RestoreProcessingEntry restoreProcessingEntry)
        {
            switch (restoreProcessingEntry.RestoreActionOutcome)
            {
                case RestoreActionOutcome.Successful:
                    return "JobDetailsDialog_FileListStatus_Complete";
                case RestoreActionOutcome.SuccessfulWithBlockZeroedOut:
                    return "JobDetailsDialog_FileListStatus_Complete_ButBlockZeroedOut";
                case RestoreActionOutcome.RestorationNotPerformed:
                case RestoreActionOutcome.NotProcessed:
                case RestoreActionOutcome.NotProcessedForceTerminatedRestoreJob:
                case RestoreActionOutcome.NotProcessedJobAborted:
                case RestoreActionOutcome.NotProcessedVssSnapshotNotAvailable:
                    // For example, a NotProcessed file in a Failed job shows general failure, in a
                    // Canceled job shows cancelled, in a CanceledFileIssues job shows file issue,
                    // and under any other job status shows pending.
                    if (JobStatus == JobStatus.CanceledFileIssues)
                        return "JobDetailsDialog_FileListStatus_FileIssue";
                    else if (JobStatus == JobStatus.Failed)
                        return "JobDetailsDialog_FileListStatus_GeneralFailure";
                    else if (JobStatus == JobStatus.Canceled)
                        return "JobDetailsDialog_FileListStatus_Cancelled";
                    return "JobDetailsDialog_FileListStatus_Pending";
                case RestoreActionOutcome.RestorationFileReadError:
                case RestoreActionOutcome.RestorationNotPerformedFileNameNotAllowed:
                case RestoreActionOutcome.RestorationNotPerformedInsufficientFileCopyingPermissions:
                case RestoreActionOutcome.RestorationNotPerformedFileNotFound:
                    return "JobDetailsDialog_FileListStatus_FileIssue";
                case RestoreActionOutcome.RestorationNotPerformedInvalidFilePath:
                case RestoreActionOutcome.RestorationNotPerformedUploadingBlocksToVaultFailed:
                    return "JobDetailsDialog_FileListStatus_FailureToDownload";
                case RestoreActionOutcome.RestorationNotPerformedExcludedByFileReplacementRules:
                    return "JobDetailsDialog_FileListStatus_FileSkippedBasedOnRestorationFileReplacementRules";
                case RestoreActionOutcome.RestorationNotPerformedSandobxProcessMadeUnsafeCall:
                case RestoreActionOutcome.RestorationNotPerformedSafeProcessEnteredErrorState:
                    return "JobDetailsDialog_FileListStatus_GeneralFailure";
                case RestoreActionOutcome.RestorationFailedAREServiceRestartRequired:
                    return "JobDetailsDialog_FileListStatus_RestorationOfEnryptedFileFailedARENotInitialised";
                case RestoreActionOutcome.RestorationFailedUnsupportedAREDestination:
                    return "JobDetailsDialog_FileListStatus_RestorationOfEnryptedFileFailedCannotBeRestoredToALocationThatDoesNotSupportEncryption";
                case RestoreActionOutcome.RestorationFailedSparseFilesNotSupported:
                case RestoreActionOutcome.RestorationFailedUnsupportedBackupStreamType:
                    return "JobDetailsDialog_FileListStatus_RestorationOfBackupStreamTypeNotSupported";
                case RestoreActionOutcome.RestorationFailedAREEncryptionOfRestoredFileFailed:
                    return "JobDetailsDialog_FileListStatus_RestorationFailedUnableToEncryptFile";
                case RestoreActionOutcome.RestorationFailedBlocksUploadingFromASuspendedOrCancelledRdn:
                    return "JobDetailsDialog_FileListStatus_RestorationFailedBlocksUploadingFromASuspendedOrCancelledRdn";
                case RestoreActionOutcome.RestorationNotPerformedWriteError:
                case RestoreActionOutcome.RestorationNotPerformedInsufficientDiskSpace:
                    return "JobDetailsDialog_FileListStatus_InsufficientDiskSpace";
                // With no outcome recorded, a QueuedUsmtProcessing job gives its own processing
                // key, and queued, active or CanceledFileIssues jobs give pending. Every other job
                // status, listed or not, gives cancelled.
                case RestoreActionOutcome.None:
                    if (JobStatus == JobStatus.QueuedUsmtProcessing)
                        return "JobDetailsDialog_JobStatusProcessingUSMT";
                    else if (JobStatus == JobStatus.Queued || JobStatus == JobStatus.ActiveVaultToComputer || JobStatus == JobStatus.ActiveProtectedApplicationData || JobStatus == JobStatus.ActiveVaultToDrive || JobStatus == JobStatus.CanceledFileIssues)
                        return "JobDetailsDialog_FileListStatus_Pending";
                    else if (JobStatus == JobStatus.CanceledQnd || JobStatus == JobStatus.CanceledMsp || JobStatus == JobStatus.CanceledUsmt || JobStatus == JobStatus.Canceled)
                        return "JobDetailsDialog_FileListStatus_Cancelled";
                    else
                        return "JobDetailsDialog_FileListStatus_Cancelled";
                // Any outcome not named above gives unavailable.
                default:
                    return "JobDetailsDialog_FileListStatus_Unavailable";
            }
        }

        /// <summary>
        /// Same rule as the other detail kinds: only "?" is private.
        /// </summary>
        private bool IsPrivate(string filePath)
        {
            return filePath == "?";
        }
    }

    /// <summary>
    /// Supplies detail for a vault erase job. It follows the restore job's shape, but it has no
    /// transferred-bytes total and no original-name variant.
    /// </summary>
    public class VaultEraseJobInternals : IDetailResultInternals
    {
        public JobInfo JobInfo { get; set; }
        public List<VaultEraseProcessingEntry> Files { get; set; }
        public bool MoreAvailable { get; set; }

        public void SetResult(JObject result)
        {
            JArray files = new JArray();
            Files.ForEach(f =>
            {
                bool privateFile = IsPrivate(f.FilePath);
                files.Add (new JObject
                {
                    ["filename"] = (privateFile ? String.Empty : f.FilePath),
                    ["clientFileInstanceNumber"] = f.ClientFileInstanceNumber,
                    ["size"] = f.FileSizeBytes,
                    ["status"] = FormatFileStatus(f),
                    ["filenamePrivate"] = privateFile
                });
            });
            
            result["status"] = JobInfo.JobStatus.ToString();
            result["startTime"] = JobInfo.StartDateTime.ToString("o");
            // Same end-time rule as the restore job: an unset end time or a Queued status reports
            // DateTime.MaxValue.
            result["endTime"] = ((JobInfo.EndTimeUtc == DateTime.MinValue || JobInfo.JobStatus == JobStatus.Queued) ? DateTime.MaxValue : JobInfo.EndTimeUtc).ToString("o");
            result["numFiles"] = JobInfo.NumberOfFiles;
            result["diskSize"] = JobInfo.TotalFilesSize;

            result["moreAvailable"] = MoreAvailable;
            result["files"] = files;
        }

        private bool IsPrivate(string filePath)
        {
            return filePath == "?";
        }

        /// <summary>
        /// NotErasedFileNotInVault is shown as erased from the server and NotErasedFileNotVaultFile
        /// as pending, so not every NotErased outcome reads as a failure.
        /// </summary>
        private string FormatFileStatus(VaultEraseProcessingEntry vaultEraseProcessingEntry)
        {
            switch (vaultEraseProcessingEntry.VaultEraseActionOutcome)
            {
                case VaultEraseOutcome.SuccessfullyErasedFromServerAndVaultShadow:
                    return "JobDetailsDialog_FileListStatus_Complete";
                case VaultEraseOutcome.NotErasedFailedToComunicateWithServer:
                    return "JobDetailsDialog_FileListStatus_GeneralFailure";
                case VaultEraseOutcome.NotErasedFileNotInVault:
                    return "JobDetailsDialog_FileListStatus_VaultErase_ErasedFromServer";
                case VaultEraseOutcome.NotErasedFileNotVaultFile:
                    return "JobDetailsDialog_FileListStatus_Pending";
                case VaultEraseOutcome.NotErasedUserCanceledJob:
                    return "JobDetailsDialog_FileListStatus_Cancelled";
                default:
                    return "JobDetailsDialog_FileListStatus_Unavailable";
            }
        }
    }

    /// <summary>
    /// Progress counters for a vault erase; for example, 40 erased of 100 to erase lets the UI show
    /// 40 percent, with IsInitializing sent alongside as a separate flag.
    /// </summary>
    public class UpdateVaultEraseProgressMessage : BaseBrainUIMessage
    {
        public bool IsInitializing { get; set; }
        public int NumberOfFilesErased { get; set; }
        public int NumberOfFilesToErase { get; set; }

        public UpdateVaultEraseProgressMessage()
            : base(MessageType.UPDATE_VAULT_ERASE_STATUS)
        {
        }

        protected override JObject DataPayload
        {
            get
            {
                Data["isInitializing"] = IsInitializing;
                Data["numberOfFilesErased"] = NumberOfFilesErased;
                Data["numberOfFilesToErase"] = NumberOfFilesToErase;
                return base.DataPayload;
            }
        }
    }

    /// <summary>
    /// Asks the UI to confirm whether a restore can proceed, offering suggested point-in-time dates
    /// and messages.
    /// </summary>
    public class ConfirmRestorabilityMessage : BaseBrainUIMessage
    {
        /// <summary>
        /// Holds a copy made in the constructor, so later changes to the caller's list do not alter
        /// the message; the getter exposes this copy itself.
        /// </summary>
        private List<PointInTimeRestoreDate> _suggestedDates;
        public List<PointInTimeRestoreDate> SuggestedDates { get { return _suggestedDates; } }

        public RestorabilityConfirmationType ConfirmationType { get; set; }
        public string NonTranslatableMessage { get; set; }
        public string TranslatableMessage { get; set; }
        public PointInTimeRestoreDate LastBackupBeforeActivation { get; set; }

        public ConfirmRestorabilityMessage(List<PointInTimeRestoreDate> suggestedDates)
            : base(MessageType.CONFIRM_RESTORABILITY)
        {
            // Passing null here throws, because the List copy constructor rejects a null
            // collection.
            _suggestedDates = new List<PointInTimeRestoreDate>(suggestedDates);
        }

        public override bool SuppressIfPossible
        {
            get
            {
                return false;
            }
        }

        protected override JObject DataPayload
        {
            get
            {
                var suggestedDates = new JArray();
                // Each suggested date is sent as its UTC value in "o" format; an empty list gives
                // an empty array.
                _suggestedDates.ForEach(sd => suggestedDates.Add(sd.DateUtc.ToString("o")));

                Data["suggestedDates"] = suggestedDates;
                Data["confirmationType"] = ConfirmationType.ToString();
                // Null messages and a null last-backup date become empty strings, so these keys
                // never hold JSON null.
                Data["translatableMessage"] = TranslatableMessage ?? string.Empty;
                Data["nonTranslatableMessage"] = NonTranslatableMessage ?? string.Empty;
                Data["lastBackupBeforeActivation"] = LastBackupBeforeActivation == null ? string.Empty : LastBackupBeforeActivation.DateUtc.ToString("o");
                return base.DataPayload;
            }
        }

        /// <summary>
        /// Helper for the not-restorable case: it sends no suggested dates and no last-backup date,
        /// and hands the message straight to the brain's InvokeAction.
        /// </summary>
        public static void SendNotRestorableMessage(LoggingContext loggingContext, BrainBase brain, string translatableMessage, string nonTranslatableMessage)
        {
            var message = new ConfirmRestorabilityMessage(new List<PointInTimeRestoreDate>());
            message.ConfirmationType = RestorabilityConfirmationType.NotRestorable;
            message.NonTranslatableMessage = nonTranslatableMessage;
            message.TranslatableMessage = translatableMessage;
            brain.InvokeAction(loggingContext, message);
        }
    }

    /// <summary>
    /// Protection block of the home state message; the constructor gives every field a non-null
    /// default so that ToJson emits strings and an array rather than nulls.
    /// </summary>
    public class ProtectionProperties
    {
        public string Status { get; set; }
        public string Explanation { get; set; }
        public string Icon { get; set; }
        public List<int> StringReplacements { get; set; }
        public String ErrorMessage { get; set; }

        public ProtectionProperties()
        {
            Status = "";
            Explanation = "";
            Icon = "";
            StringReplacements = new List<int>();
            ErrorMessage = String.Empty;
        }

        /// <summary>
        /// Builds a new JObject on each read from the current values, so it reflects any changes
        /// made after construction.
        /// </summary>
        public JObject ToJson
        {
            get
            {
                return new JObject
                {
                    ["status"] = Status,
                    ["explanation"] = Explanation,
                    ["icon"] = Icon,
                    ["stringReplacements"] = JArray.FromObject(StringReplacements),
                    ["errorMessage"] = ErrorMessage
                };
            }
        }
    }

    /// <summary>
    /// Connection block of the home state message, holding only a status key.
    /// </summary>
    public class ConnectionProperties
    {
        public string Status { get; set; }
 
        public JObject ToJson
        {
            get
            {
                return new JObject
                {
                    ["status"] = Status
                };
            }
        }
    }

    /// <summary>
    /// Home screen state that combines the protection and connection blocks into one update.
    /// </summary>
    public class ConnectionProtectionMessage : BaseBrainUIMessage
    {
        public ProtectionProperties ProtectionProperties { get; private set; }
        public ConnectionProperties ConnectionProperties { get; private set; }

        /// <summary>
        /// Passes through to ProtectionProperties.StringReplacements, so setting it replaces the
        /// list that the protection block serialises.
        /// </summary>
        public List<int> ProtectionStringReplacements
        {
            get
            {
                return ProtectionProperties.StringReplacements;
            }
            set
            {
                ProtectionProperties.StringReplacements = value;
            }
        }

        public ConnectionProtectionMessage(MessageConnectivityStatus connectivityStatus)
            : base(MessageType.HOME_UPDATE_STATE)
        {
            ProtectionProperties = new ProtectionProperties();
            ConnectionProperties = new ConnectionProperties();

            // Only Connected maps to the online key; every other connectivity status maps to
            // offline.
            ConnectionProperties.Status = (connectivityStatus == MessageConnectivityStatus.Connected ? "MainStatus_VaultStatus_Online" : "MainStatus_VaultStatus_Offline");
        }

        /// <summary>
        /// Builds the whole type/data envelope itself with a fixed HOME_UPDATE_STATE type, without
        /// using Data or the base getter, so anything placed in Data is not sent by this message.
        /// </summary>
        protected override JObject DataPayload
        {
            get
            {
                return new JObject
                {
                    {
                        "type",  MessageType.HOME_UPDATE_STATE.ToString()
                    },
                    {
                        "data",  new JObject
                        {
                            { "protection", ProtectionProperties.ToJson },
                            { "connection", ConnectionProperties.ToJson }
                        }
                    }
                };
            }
        }
    }

    /// <summary>
    /// Carries only its message type; with no DataPayload override, the payload is whatever the
    /// base builds.
    /// </summary>
    public class RequestCloseConfirmationMessage : BaseBrainUIMessage
    {
        public RequestCloseConfirmationMessage()
            : base(MessageType.REQUEST_CLOSE_CONFIRMATION)
        {
        }
    }

    /// <summary>
    /// Returns a chosen folder to the UI.
    /// </summary>
    public class SelectFolderMessage : BaseBrainUIMessage
    {
        public string SelectedFolder { get; private set; }

        public SelectFolderMessage(string selectedFolder)
            : base(MessageType.SELECT_FOLDER)
        {
            SelectedFolder = selectedFolder;
        }

        public override bool SuppressIfPossible
        {
            get
            {
                return false;
            }
        }

        protected override JObject DataPayload
        {
            get
            {
                var data = new JObject();
                // Null and empty selections both become JSON null, so the UI sees a single value
                // for no folder.
                data["folderName"] = String.IsNullOrEmpty(SelectedFolder) ? null : SelectedFolder;

                // Like ConnectionProtectionMessage, this builds its own envelope and bypasses both
                // Data and the base payload.
                return new JObject()
                {
                    { "type", MessageType.ToString() },
                    { "data", data }
                };
            }
        }
    }
}
