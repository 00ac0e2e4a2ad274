// Stand-in for the maker's protection service (the backup engine, a separate program), not this product's code.
// It runs in-process: its state is read at start from a JSON file (ZENTEVAN_SERVICE_STATE names it, else the
// ProtectionServiceState.json shipped beside this assembly), commands are answered from that state and their input,
// and each change of state, by a command or by a later edit of the file, is announced to the connected clients.
// It never restores, erases or scans real files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public partial class ProtectionServiceStandIn
    {
        public const string StateFileVariable = "ZENTEVAN_SERVICE_STATE";

        private static readonly Dictionary<string, ProtectionServiceStandIn> Services = new Dictionary<string, ProtectionServiceStandIn>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();
        private readonly List<ProtectionServiceCommunication> _clients = new List<ProtectionServiceCommunication>();
        private readonly Dictionary<string, Func<LoggingContext, object, Tuple<MessageResponse, object>>> _commands = new Dictionary<string, Func<LoggingContext, object, Tuple<MessageResponse, object>>>();
        private readonly List<Tuple<ServiceNotification, object>> _pending = new List<Tuple<ServiceNotification, object>>();
        private readonly string _stateFile;
        private readonly Timer _watch;
        private DateTime _stateFileTime;
        private JObject _state;

        /// <summary>
        /// The state file: the environment variable's path, else the setting ProtectionService/StateFile, else the
        /// default file beside this assembly.
        /// </summary>
        public static string StateFilePath()
        {
            string path = Environment.GetEnvironmentVariable(StateFileVariable);
            if (string.IsNullOrEmpty(path))
            {
                path = DalvabexConfiguration.GetConfiguration<string>("ProtectionService", "StateFile", null);
            }
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(ProtectionServiceStandIn).Assembly.Location), "ProtectionService", "ProtectionServiceState.json");
            }
            return Path.GetFullPath(path);
        }

        /// <summary>The running service for a state file; the first client to ask starts it.</summary>
        public static ProtectionServiceStandIn ForStateFile(LoggingContext loggingContext, string stateFile)
        {
            lock (Services)
            {
                ProtectionServiceStandIn service;
                if (!Services.TryGetValue(stateFile, out service))
                {
                    service = new ProtectionServiceStandIn(loggingContext, stateFile);
                    Services[stateFile] = service;
                }
                return service;
            }
        }

        private ProtectionServiceStandIn(LoggingContext loggingContext, string stateFile)
        {
            _stateFile = stateFile;
            _stateFileTime = File.GetLastWriteTimeUtc(stateFile);
            _state = Numbered(JObject.Parse(File.ReadAllText(stateFile)));
            RegisterCommands();
            _watch = new Timer(_ => ReloadIfChanged(), null, 500, 500);
        }

        public bool Online
        {
            get { lock (_lock) { return (bool?)_state["online"] ?? true; } }
        }

        internal void Attach(LoggingContext loggingContext, ProtectionServiceCommunication client)
        {
            lock (_lock)
            {
                _clients.Add(client);
                foreach (StatusItem item in StatusItems)
                {
                    JToken token = _state.SelectToken(item.Path);
                    if (token != null)
                    {
                        client.Deliver(loggingContext, item.Notification, token.ToObject(item.Type));
                    }
                }
                client.Deliver(loggingContext, ServiceNotification.ServerOnline, (bool?)_state["online"] ?? true);
            }
        }

        internal void Detach(ProtectionServiceCommunication client)
        {
            lock (_lock)
            {
                _clients.Remove(client);
            }
        }

        internal MessageResponse Execute(LoggingContext loggingContext, string command, object input, out object output)
        {
            output = null;
            Func<LoggingContext, object, Tuple<MessageResponse, object>> handler;
            if (!_commands.TryGetValue(command, out handler))
            {
                return new MessageResponse(MessageOutcome.NotSupported, "The protection service has no command " + command + ".");
            }
            Tuple<MessageResponse, object> result;
            lock (_lock)
            {
                result = handler(loggingContext, input);
            }
            Announce(loggingContext);
            output = result.Item2;
            return result.Item1;
        }

        private void Register<TInput, TOutput>(string command, Func<TInput, TOutput> handler)
        {
            _commands[command] = (loggingContext, input) => Tuple.Create(new MessageResponse(MessageOutcome.Success, command), (object)handler((TInput)input));
        }

        private void Register<TInput, TOutput>(string command, Func<TInput, Tuple<MessageResponse, TOutput>> handler)
        {
            _commands[command] = (loggingContext, input) => { Tuple<MessageResponse, TOutput> r = handler((TInput)input); return Tuple.Create(r.Item1, (object)r.Item2); };
        }

        /// <summary>Records a notification; it goes out once the command or reload that caused it is over.</summary>
        private void Raise(ServiceNotification notification, object value)
        {
            _pending.Add(Tuple.Create(notification, value));
        }

        /// <summary>Writes a value into the state and announces the matching status item.</summary>
        private void SetStatus(string path, JToken value)
        {
            JToken old = _state.SelectToken(path);
            if (old != null && JToken.DeepEquals(old, value))
            {
                return;
            }
            string[] parts = path.Split('.');
            JObject parent = _state;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!(parent[parts[i]] is JObject))
                {
                    parent[parts[i]] = new JObject();
                }
                parent = (JObject)parent[parts[i]];
            }
            parent[parts[parts.Length - 1]] = value;
            StatusItem item = StatusItems.FirstOrDefault(s => s.Path == path);
            if (item != null)
            {
                Raise(item.Notification, value.ToObject(item.Type));
            }
        }

        private void Announce(LoggingContext loggingContext)
        {
            List<Tuple<ServiceNotification, object>> notifications;
            ProtectionServiceCommunication[] clients;
            lock (_lock)
            {
                notifications = new List<Tuple<ServiceNotification, object>>(_pending);
                _pending.Clear();
                clients = _clients.ToArray();
            }
            foreach (Tuple<ServiceNotification, object> notification in notifications)
            {
                foreach (ProtectionServiceCommunication client in clients)
                {
                    client.Deliver(loggingContext, notification.Item1, notification.Item2);
                }
            }
        }

        /// <summary>Takes in a changed state file and announces what differs.</summary>
        private void ReloadIfChanged()
        {
            LoggingContext loggingContext = new LoggingContext(true, "[ProtectionService]", "ProtectionServiceStandIn.ReloadIfChanged");
            try
            {
                DateTime time = File.GetLastWriteTimeUtc(_stateFile);
                if (time == _stateFileTime || !File.Exists(_stateFile))
                {
                    return;
                }
                JObject state = Numbered(JObject.Parse(File.ReadAllText(_stateFile)));
                lock (_lock)
                {
                    _stateFileTime = time;
                    JObject old = _state;
                    _state = state;
                    foreach (StatusItem item in StatusItems)
                    {
                        JToken token = state.SelectToken(item.Path);
                        if (token != null && !JToken.DeepEquals(token, old.SelectToken(item.Path)))
                        {
                            Raise(item.Notification, token.ToObject(item.Type));
                        }
                    }
                    if (!JToken.DeepEquals(state["device"]?["deviceId"], old["device"]?["deviceId"]))
                    {
                        Raise(ServiceNotification.DeviceId, null);
                    }
                    if (!JToken.DeepEquals(state["settings"], old["settings"]) || !JToken.DeepEquals(state["policies"], old["policies"]))
                    {
                        Raise(ServiceNotification.PolicySetChanged, null);
                    }
                    foreach (JObject activity in NewEntries(state["activities"], old["activities"]))
                    {
                        Raise(ServiceNotification.NewActivity, ActivityTypeOf(activity));
                    }
                    if (!JToken.DeepEquals(state["online"], old["online"]))
                    {
                        Raise(ServiceNotification.ServerOnline, (bool?)state["online"] ?? true);
                    }
                }
                Announce(loggingContext);
            }
            catch (Exception e)
            {
                // The file may be half written: the next look takes it in.
                using (MethodLogging ml = new MethodLogging(loggingContext, "ProtectionServiceStandIn.ReloadIfChanged"))
                {
                    ml.Log(LogLevel.Debug, "State file not taken in: " + e.Message);
                }
            }
        }

        /// <summary>Gives each file issue a number and each activity an id where the file gives none.</summary>
        private static JObject Numbered(JObject state)
        {
            int issueNumber = 0;
            foreach (JObject issue in (state["fileIssues"] as JArray ?? new JArray()).OfType<JObject>())
            {
                issueNumber = Math.Max(issueNumber + 1, (int?)issue["issueNumber"] ?? 0);
                issue["issueNumber"] = issueNumber;
            }
            foreach (JObject activity in (state["activities"] as JArray ?? new JArray()).OfType<JObject>().Where(a => a["id"] == null))
            {
                activity["id"] = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(activity.ToString()))).ToString();
            }
            return state;
        }

        private static IEnumerable<JObject> NewEntries(JToken current, JToken previous)
        {
            HashSet<string> known = new HashSet<string>((previous as JArray ?? new JArray()).Select(a => (string)a["id"]));
            return (current as JArray ?? new JArray()).OfType<JObject>().Where(a => !known.Contains((string)a["id"]));
        }

        private class StatusItem
        {
            public string Path;
            public ServiceNotification Notification;
            public Type Type;

            public StatusItem(string path, ServiceNotification notification, Type type)
            {
                Path = path;
                Notification = notification;
                Type = type;
            }
        }

        /// <summary>The state items the service announces, where each lives in the state file and its type.</summary>
        private static readonly StatusItem[] StatusItems =
        {
            new StatusItem("device.state", ServiceNotification.LocalDeviceState, typeof(LocalDeviceState)),
            new StatusItem("status.connectivity", ServiceNotification.ConnectivityStatus, typeof(MessageConnectivityStatus)),
            new StatusItem("status.vaultServerState", ServiceNotification.VaultServerState, typeof(VaultServerState)),
            new StatusItem("status.vaultServerStateMessage", ServiceNotification.VaultServerStateMessage, typeof(string)),
            new StatusItem("status.vaultIsOnline", ServiceNotification.VaultIsOnline, typeof(bool)),
            new StatusItem("status.catalogSummary", ServiceNotification.CatalogSummary, typeof(CatalogSummary)),
            new StatusItem("status.clientCodeUpdate", ServiceNotification.ClientCodeUpdate, typeof(ClientCodeUpdate)),
            new StatusItem("status.currentActivity", ServiceNotification.CurrentActivity, typeof(CurrentActivity)),
            new StatusItem("status.currentClientStatus", ServiceNotification.CurrentClientStatus, typeof(CurrentClientStatus)),
            new StatusItem("status.currentFileBeingProcessed", ServiceNotification.CurrentFileBeingProcessed, typeof(FileProcessingInformation)),
            new StatusItem("status.messageSummary", ServiceNotification.CurrentMessageSummary, typeof(MessageSummary)),
            new StatusItem("status.notificationDefinitions", ServiceNotification.NotificationDefinitions, typeof(string)),
            new StatusItem("status.currentRestoreFileBeingProcessed", ServiceNotification.CurrentRestoreFileBeingProcessed, typeof(RestoreFileProcessingInformation)),
            new StatusItem("status.transferSpeedBytesPerSecond", ServiceNotification.TransferSpeedBytesPerSecond, typeof(double)),
            new StatusItem("status.userNotificationEvents", ServiceNotification.UserNotificationEvents, typeof(UserNotificationEventType)),
            new StatusItem("status.deviceLevelIssues", ServiceNotification.DeviceLevelIssues, typeof(DeviceLevelIssues)),
            new StatusItem("status.downloadProcessingInformation", ServiceNotification.DownloadProcessingInformation, typeof(TransferProcessingInformation)),
            new StatusItem("status.estimatedTransferBytesRemaining", ServiceNotification.EstimatedTransferBytesRemaining, typeof(long)),
            new StatusItem("status.fileProcessingState", ServiceNotification.FileProcessingState, typeof(ProcessingState)),
            new StatusItem("status.filesRequiringProcessing", ServiceNotification.FilesRequiringProcessingCount, typeof(int)),
            new StatusItem("status.issueSummary", ServiceNotification.IssueSummary, typeof(IssueSummary)),
            new StatusItem("status.lastCompleteBackupTimeUtc", ServiceNotification.LastCompleteBackupTime, typeof(DateTime)),
            new StatusItem("status.restoreProcessingState", ServiceNotification.RestoreProcessingState, typeof(ProcessingState)),
            new StatusItem("status.scannerContext", ServiceNotification.ScannerContext, typeof(ScannerContext)),
            new StatusItem("status.scannerProcessingState", ServiceNotification.ScannerProcessingState, typeof(ProcessingState)),
            new StatusItem("status.uploadProcessingInformation", ServiceNotification.UploadProcessingInformation, typeof(TransferProcessingInformation)),
            new StatusItem("status.uploadTransferStatus", ServiceNotification.UploadTransferStatus, typeof(TransferStatus)),
            new StatusItem("status.vaultEraseProcessingInformation", ServiceNotification.VaultEraseProcessingInformation, typeof(VaultEraseProcessingInformation)),
            new StatusItem("status.vaultEraseProcessingState", ServiceNotification.VaultEraseProcessingState, typeof(ProcessingState)),
        };
    }
}
