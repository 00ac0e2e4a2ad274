// Stand-in for the maker's protection service (a separate program), not this product's code: activities (backups
// and jobs), restore and vault-erase jobs, scans, and the small commands. A restore job writes no file and a vault
// erase only takes the files out of the state's catalog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public partial class ProtectionServiceStandIn
    {
        private void RegisterCommands()
        {
            Register<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput>("DeviceHasBeenProvisioned", DeviceHasBeenProvisioned);
            Register<ActivationIdentity, ActivationInformation>("GetActivationInformation", GetActivationInformation);
            Register<ActivationInput, ActivationOutcome>("ActivateDevice", ActivateDevice);
            Register<EmptyMessage, GetAtRestEncryptionStateOutput>("GetAtRestEncryptionInitState", GetAtRestEncryptionInitState);
            Register<GetAtRestEncryptionStateOutput, SimpleStringMessage>("InitializeEncryption", InitializeEncryption);
            Register<GetUserPolicySettingInput, UserPolicySettingList>("GetUserPolicySettings", GetUserPolicySettings);
            Register<UserPolicySettingList, SimpleStringMessage>("SaveUserSettings", SaveUserSettings);
            Register<GetConfigurationInput, GetConfigurationOutput>("GetUserPolicyConfiguration", GetUserPolicyConfiguration);
            Register<SaveConfigurationInput, SaveConfigurationOutput>("SaveUserPolicyConfiguration", SaveUserPolicyConfiguration);
            Register<NoInputMessage, ProxyContextMessage>("UserPolicyGetUserProxy", UserPolicyGetUserProxy);
            Register<ProxyContextMessage, SimpleOutputMessage>("UserPolicySetUserProxy", UserPolicySetUserProxy);
            Register<ProxyContextMessage, SimpleOutputMessage>("SendDiscoveredProxyToService", SendDiscoveredProxyToService);
            Register<CatalogLocationQuery, CatalogLocationList>("LoadCatalogLocationChildren", LoadCatalogLocationChildren);
            Register<CatalogSearchQuery, CatalogLocationList>("SearchCatalog", SearchCatalog);
            Register<IssueListQuery, IssueListMessage>("GetFileIssueList", GetFileIssueList);
            Register<FileIssueActionMessage, FileIssueActionResultMessage>("PerformIssueActions", PerformIssueActions);
            Register<ActivityRequestMessage, ActivityMessage>("GetActivityList", GetActivityList);
            Register<JobFileListQuery, FileProcessingJobListMessage>("GetBackupActivityFileList", GetBackupActivityFileList);
            Register<JobFileListQuery, RestoreJobListMessage>("GetRestoreJobFileList", GetRestoreJobFileList);
            Register<JobFileListQuery, VaultEraseJobListMessage>("GetVaultEraseJobFileList", GetVaultEraseJobFileList);
            Register<RestoreOrVaultEraseRequest, SubmissionResult>("SubmitRestoreRequest", r => SubmitJob(r, JobType.Restore));
            Register<RestoreOrVaultEraseRequest, SubmissionResult>("SubmitVaultEraseRequest", r => SubmitJob(r, JobType.Vaulterase));
            Register<IdentityMessage, SimpleStringMessage>("CommitJobForProcessing", CommitJobForProcessing);
            Register<IdentityMessage, SimpleStringMessage>("CancelJob", CancelJob);
            Register<EmptyMessage, SimpleStringMessage>("ForceAScanToBeScheduledImmediately", ForceAScanToBeScheduledImmediately);
            Register<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput>("VerifyServiceCanWriteToLocation", VerifyServiceCanWriteToLocation);
            Register<SimpleStringMessage, SimpleStringMessage>("SetMainBundleIdForMacApplication", input => { _state["mainBundleId"] = input.Value; return new SimpleStringMessage(true, input.Value); });
            Register<SimpleStringMessage, SimpleStringMessage>("MacOsFdaInstrumentationCollect", input => { _state["fdaInstrumentation"] = input.Value; return new SimpleStringMessage(true, input.Value); });
        }

        private JArray Activities()
        {
            if (!(_state["activities"] is JArray))
            {
                _state["activities"] = new JArray();
            }
            return (JArray)_state["activities"];
        }

        private JObject Activity(Guid id)
        {
            return Activities().OfType<JObject>().FirstOrDefault(a => (Guid?)a["id"] == id);
        }

        private static ActivityType ActivityTypeOf(JObject activity)
        {
            return (string)activity["kind"] == "Backup" ? ActivityType.BackupActivity : ActivityType.JobActivity;
        }

        private static JobInfo ToJobInfo(JObject job)
        {
            JArray files = job["files"] as JArray ?? new JArray();
            JobStatus status = job["status"]?.ToObject<JobStatus>() ?? JobStatus.Completed;
            return new JobInfo
            {
                JobId = (Guid)job["id"],
                JobType = job["kind"].ToObject<JobType>(),
                JobStatus = status,
                StartDateTime = (DateTime?)job["startTimeUtc"] ?? DateTime.MinValue,
                StartTimeUtc = (DateTime?)job["startTimeUtc"] ?? DateTime.MinValue,
                EndTimeUtc = (DateTime?)job["endTimeUtc"] ?? DateTime.MinValue,
                NumberOfFiles = files.Count,
                // A file with no outcome was done, unless the job was cancelled before it came to it.
                NumberOfSuccessfullFiles = files.Count(f => (f["status"] == null && status != JobStatus.Canceled) || (string)f["status"] == "Successful" || (string)f["status"] == "SuccessfullyErasedFromServerAndVaultShadow"),
                NumberOfFailedFiles = files.Count(f => f["status"] != null && (string)f["status"] != "Successful" && (string)f["status"] != "SuccessfullyErasedFromServerAndVaultShadow"),
                TotalFilesSize = files.Sum(f => (long?)f["size"] ?? 0)
            };
        }

        private static ProcessingSet ToProcessingSet(JObject backup)
        {
            List<JToken> files = (backup["files"] as JArray ?? new JArray()).ToList();
            List<JToken> failed = files.Where(f => (string)f["status"] == FileProcessingStatus.Failed.ToString()).ToList();
            return new ProcessingSet
            {
                Id = (Guid)backup["id"],
                ProcessingSetStatus = backup["endTimeUtc"] == null ? ProcessingSetStatus.InProgress : failed.Count > 0 ? ProcessingSetStatus.Failed : ProcessingSetStatus.Completed,
                ScanStatus = ScanStatus.Scanned,
                StartDateTime = (DateTime?)backup["startTimeUtc"] ?? DateTime.MinValue,
                EndProcessingTimeUtc = (DateTime?)backup["endTimeUtc"] ?? DateTime.MinValue,
                NumberOfScannedFilesToProcess = files.Count,
                NumberOfNewFilesProcessed = files.Count(f => !failed.Contains(f) && (string)f["change"] != "Changed"),
                NumberOfChangedFilesProcessed = files.Count(f => !failed.Contains(f) && (string)f["change"] == "Changed"),
                NumberOfFailedFiles = failed.Count,
                BlockBytesUploaded = files.Except(failed).Sum(f => (long?)f["size"] ?? 0)
            };
        }

        private ActivityMessage GetActivityList(ActivityRequestMessage request)
        {
            List<JObject> inPeriod = Activities().OfType<JObject>()
                .Where(a => (string)a["status"] != JobStatus.SubmissionPending.ToString())
                .Where(a => { DateTime start = (DateTime?)a["startTimeUtc"] ?? DateTime.MinValue; return start >= request.StartTimeUtc && start <= request.EndTimeUtc; })
                .OrderByDescending(a => (DateTime?)a["startTimeUtc"] ?? DateTime.MinValue).ToList();
            int maximum = request.MaximumNumberOfEntries > 0 ? request.MaximumNumberOfEntries : int.MaxValue;
            bool wantsJobs = request.ActivityType == ActivityType.All || request.ActivityType == ActivityType.JobActivity;
            bool wantsBackups = request.ActivityType == ActivityType.All || request.ActivityType == ActivityType.BackupActivity;
            List<JObject> jobs = wantsJobs ? inPeriod.Where(a => ActivityTypeOf(a) == ActivityType.JobActivity).ToList() : new List<JObject>();
            List<JObject> backups = wantsBackups ? inPeriod.Where(a => ActivityTypeOf(a) == ActivityType.BackupActivity).ToList() : new List<JObject>();
            return new ActivityMessage
            {
                JobActivityList = jobs.Take(maximum).Select(ToJobInfo).ToArray(),
                BackupProcessingSet = backups.Take(maximum).Select(ToProcessingSet).ToArray(),
                JobActivityQuerySuceeded = QueryOutcome.Succeeded,
                BackupActivityQuerySuceeded = QueryOutcome.Succeeded,
                MoreJobActivityExistsInTheTimePeriod = jobs.Count > maximum,
                MoreBackupActivityExistsInTheTimePeriod = backups.Count > maximum
            };
        }

        private List<JObject> JobFiles(JobFileListQuery query, out bool more, out JObject activity)
        {
            activity = Activity(query.JobId);
            List<JObject> files = (activity?["files"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            int count = query.MaximumNumberOfFiles > 0 ? query.MaximumNumberOfFiles : files.Count;
            more = files.Count > query.StartIndex + count;
            return files.Skip(query.StartIndex).Take(count).ToList();
        }

        private FileProcessingJobListMessage GetBackupActivityFileList(JobFileListQuery query)
        {
            bool more;
            JObject activity;
            List<JObject> files = JobFiles(query, out more, out activity);
            return new FileProcessingJobListMessage
            {
                QueryResult = activity == null ? JobFileListQueryResult.JobNotFound : JobFileListQueryResult.Succeeded,
                Locations = files.Select(f => ParentPath((string)f["path"])).Distinct().ToArray(),
                Files = files.Select(f => new FileProcessingEntry
                {
                    ClientFileInstanceNumber = (long?)f["instance"] ?? 0,
                    FileName = ((string)f["path"]).Substring(((string)f["path"]).LastIndexOf('/') + 1),
                    FileSizeBytes = (long?)f["size"] ?? 0,
                    LocationPathIndex = files.Select(g => ParentPath((string)g["path"])).Distinct().ToList().IndexOf(ParentPath((string)f["path"])),
                    ProcessingStatus = f["status"]?.ToObject<FileProcessingStatus>() ?? FileProcessingStatus.Successful
                }).ToArray(),
                MoreFilesExists = more
            };
        }

        private RestoreJobListMessage GetRestoreJobFileList(JobFileListQuery query)
        {
            bool more;
            JObject activity;
            List<JObject> files = JobFiles(query, out more, out activity);
            return new RestoreJobListMessage
            {
                QueryResult = activity == null ? JobFileListQueryResult.JobNotFound : JobFileListQueryResult.Succeeded,
                JobStatus = activity?["status"]?.ToObject<JobStatus>() ?? JobStatus.Completed,
                Files = files.Select(f => new RestoreProcessingEntry
                {
                    ClientFileInstanceNumber = (long?)f["instance"] ?? 0,
                    FilePath = (string)f["path"],
                    OriginalFilePath = (string)f["path"],
                    FileSizeBytes = (long?)f["size"] ?? 0,
                    RestoreActionOutcome = f["status"]?.ToObject<RestoreActionOutcome>() ?? RestoreActionOutcome.Successful
                }).ToArray(),
                MoreFilesExists = more
            };
        }

        private VaultEraseJobListMessage GetVaultEraseJobFileList(JobFileListQuery query)
        {
            bool more;
            JObject activity;
            List<JObject> files = JobFiles(query, out more, out activity);
            return new VaultEraseJobListMessage
            {
                QueryResult = activity == null ? JobFileListQueryResult.JobNotFound : JobFileListQueryResult.Succeeded,
                Files = files.Select(f => new VaultEraseProcessingEntry
                {
                    ClientFileInstanceNumber = (long?)f["instance"] ?? 0,
                    FilePath = (string)f["path"],
                    FileSizeBytes = (long?)f["size"] ?? 0,
                    VaultEraseActionOutcome = f["status"]?.ToObject<VaultEraseOutcome>() ?? VaultEraseOutcome.SuccessfullyErasedFromServerAndVaultShadow
                }).ToArray(),
                MoreFilesExists = more
            };
        }

        /// <summary>Records a job for the selected catalog locations (each folder with the files under it), pending its commit.</summary>
        private Tuple<MessageResponse, SubmissionResult> SubmitJob(RestoreOrVaultEraseRequest request, JobType jobType)
        {
            List<CatalogEntry> entries = CatalogEntries();
            List<CatalogEntry> selected = (request.LocationSpaceSelection?.RootLocations ?? new LocationSelection[0])
                .Select(s => entries.FirstOrDefault(e => e.Number == s.LocationNumber)).Where(e => e != null).ToList();
            PointInTimeRestore pointInTime = jobType == JobType.Vaulterase
                ? new PointInTimeRestore(DateTime.MaxValue, true, false)
                : new PointInTimeRestore(request.RestoreTimeUtc == DateTime.MinValue ? DateTime.UtcNow : request.RestoreTimeUtc, request.IncludeDeletedFiles, request.RestoreFileFromFirstBackupAfterTheDateChosen);
            List<CatalogEntry> files = entries.Where(e => !e.IsFolder && VersionAt(e, pointInTime) != null
                && selected.Any(s => e.Number == s.Number || e.Path.StartsWith(s.Path + "/", StringComparison.Ordinal))).ToList();
            if (files.Count == 0)
            {
                return Tuple.Create(new MessageResponse(MessageOutcome.FailureInvalid, "Nothing in the catalog is selected."), new SubmissionResult(false, request.Id));
            }
            JObject job = new JObject
            {
                { "id", request.Id.ToString() },
                { "kind", jobType.ToString() },
                { "status", JobStatus.SubmissionPending.ToString() },
                { "startTimeUtc", DateTime.UtcNow },
                { "files", new JArray(files.Select(f => new JObject { { "path", f.Path }, { "size", (long?)VersionAt(f, pointInTime)["size"] ?? 0 } })) }
            };
            Activities().Add(job);
            if (jobType == JobType.Restore)
            {
                SetCurrentRestore(request.Id, JobStatus.SubmissionPending);
            }
            return Tuple.Create(new MessageResponse(MessageOutcome.Success, "Job submitted."), new SubmissionResult(true, request.Id));
        }

        private void SetCurrentRestore(Guid jobId, JobStatus status)
        {
            JObject currentActivity = (_state.SelectToken("status.currentActivity") as JObject ?? new JObject()).DeepClone() as JObject;
            currentActivity["CurrentlyRestoringJobId"] = jobId.ToString();
            currentActivity["RestoringJobStatus"] = status.ToString();
            SetStatus("status.currentActivity", currentActivity);
        }

        /// <summary>Runs a submitted job to its end: the job is done, announced and listed among the activities.</summary>
        private Tuple<MessageResponse, SimpleStringMessage> CommitJobForProcessing(IdentityMessage jobIdentity)
        {
            JObject job = Activity(jobIdentity.Id);
            if (job == null || (string)job["status"] != JobStatus.SubmissionPending.ToString())
            {
                return Tuple.Create(new MessageResponse(MessageOutcome.FailureInvalid, "No submitted job " + jobIdentity.Id + "."), new SimpleStringMessage(false, string.Empty));
            }
            JobType jobType = job["kind"].ToObject<JobType>();
            if (jobType == JobType.Vaulterase)
            {
                HashSet<string> erased = new HashSet<string>(job["files"].Select(f => (string)f["path"]));
                foreach (JToken file in (_state["catalog"] as JArray ?? new JArray()).Where(f => erased.Contains((string)f["path"])).ToList())
                {
                    file.Remove();
                }
            }
            job["status"] = JobStatus.Completed.ToString();
            job["endTimeUtc"] = DateTime.UtcNow;
            EndJob(job, jobType);
            return Tuple.Create(new MessageResponse(MessageOutcome.Success, "Job committed."), new SimpleStringMessage(true, jobIdentity.Id.ToString()));
        }

        private Tuple<MessageResponse, SimpleStringMessage> CancelJob(IdentityMessage jobIdentity)
        {
            JObject job = Activity(jobIdentity.Id);
            if (job == null)
            {
                return Tuple.Create(new MessageResponse(MessageOutcome.FailureInvalid, "No job " + jobIdentity.Id + "."), new SimpleStringMessage(false, string.Empty));
            }
            if ((string)job["status"] == JobStatus.SubmissionPending.ToString())
            {
                job.Remove();
                if (jobIdentity.Id == ((Guid?)_state.SelectToken("status.currentActivity.CurrentlyRestoringJobId") ?? Guid.Empty))
                {
                    SetCurrentRestore(Guid.Empty, JobStatus.Completed);
                }
                return Tuple.Create(new MessageResponse(MessageOutcome.Success, "Submission withdrawn."), new SimpleStringMessage(true, jobIdentity.Id.ToString()));
            }
            if ((string)job["status"] == JobStatus.Completed.ToString())
            {
                return Tuple.Create(new MessageResponse(MessageOutcome.FailureInvalid, "The job has ended."), new SimpleStringMessage(false, jobIdentity.Id.ToString()));
            }
            job["status"] = JobStatus.Canceled.ToString();
            job["endTimeUtc"] = DateTime.UtcNow;
            EndJob(job, job["kind"].ToObject<JobType>());
            return Tuple.Create(new MessageResponse(MessageOutcome.Success, "Job cancelled."), new SimpleStringMessage(true, jobIdentity.Id.ToString()));
        }

        private void EndJob(JObject job, JobType jobType)
        {
            JobInfo jobInfo = ToJobInfo(job);
            Raise(ServiceNotification.JobInformation, new JobEventInformation { JobId = jobInfo.JobId, EventInformationType = JobEventInformationType.ProcessingInformationChangedEvent, JobInfo = jobInfo });
            if (jobType == JobType.Restore)
            {
                SetCurrentRestore(Guid.Empty, jobInfo.JobStatus);
            }
            else
            {
                SetStatus("status.vaultEraseProcessingState", ProcessingState.Processing.ToString());
                SetStatus("status.vaultEraseProcessingInformation", new JObject { { "JobId", jobInfo.JobId.ToString() }, { "NumberOfFilesErased", jobInfo.NumberOfSuccessfullFiles }, { "NumberOfFilesToErase", jobInfo.NumberOfFiles } });
                SetStatus("status.vaultEraseProcessingState", ProcessingState.Idle.ToString());
            }
            Raise(ServiceNotification.NewActivity, ActivityType.JobActivity);
        }

        /// <summary>A scan that finds the catalog as it is: the scanner's times move on and the scan is announced.</summary>
        private SimpleStringMessage ForceAScanToBeScheduledImmediately(EmptyMessage input)
        {
            DateTime now = DateTime.UtcNow;
            JObject scanner = (_state.SelectToken("status.scannerContext") as JObject ?? new JObject()).DeepClone() as JObject;
            scanner["LastScanStartTime"] = now;
            scanner["LastScanEndTime"] = now;
            SetStatus("status.scannerProcessingState", ProcessingState.Processing.ToString());
            SetStatus("status.scannerContext", scanner);
            SetStatus("status.scannerProcessingState", ProcessingState.Idle.ToString());
            return new SimpleStringMessage(true, "Scan done at " + now.ToString("o"));
        }

        private VerifyServiceCanWriteToLocationOutput VerifyServiceCanWriteToLocation(VerifyServiceCanWriteToLocationInput input)
        {
            DirectoryInfo directory = new DirectoryInfo(input.PathToWrite);
            while (!input.PathMustExist && !directory.Exists && directory.Parent != null)
            {
                directory = directory.Parent;
            }
            if (!directory.Exists)
            {
                return new VerifyServiceCanWriteToLocationOutput(false, ServiceCannotWriteReasons.PathDoesNotExist);
            }
            if ((directory.Attributes & FileAttributes.ReadOnly) != 0)
            {
                return new VerifyServiceCanWriteToLocationOutput(false, ServiceCannotWriteReasons.AccessDenied);
            }
            return new VerifyServiceCanWriteToLocationOutput(true, ServiceCannotWriteReasons.Success);
        }
    }
}
