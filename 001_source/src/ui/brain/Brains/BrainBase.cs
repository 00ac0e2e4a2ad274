/*
 * Connects a web-style front end to a background protection service and its host window. Front-end
 * requests arrive as public parameterless or JSON-string methods, and each one logs, times and
 * then dispatches to a virtual Handle method that subclasses override; most defaults do nothing or
 * forward to BrainPuppet. Service state is read live through forwarding properties, and service
 * events arrive through virtual On hooks. Outgoing messages go through BrainPuppet, and
 * InvokeAction drops a repeat when a message has the same payload as the last one of its type. A
 * non-null service must reach the constructor for the properties, SettingsHelper and proxy calls
 * to work, and BrainPuppet must be assigned before front-end calls reach handlers that use it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Helpers;
using Dalvabex.Client.Infrastructure.Policy.Helpers;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Client.Resources;
using MessageType = ui.brain.Messages.MessageType;
using Newtonsoft.Json.Linq;
using ui.brain.Helpers;
using ui.brain.Messages;
using ui.brain.ProtectionService;
using ui.brain.StateHelpers;

namespace ui.brain.Brains
{
	/// <summary>
	/// Makes the class visible to COM, so COM clients can reach its public members; the
	/// string-taking entry points expect JSON text.
	/// </summary>
	[ComVisible(true)]
	public class BrainBase : IBrain
	{
		/// <summary>
		/// Public static token string, shared by every brain instance and kept as a literal.
		/// </summary>
		public static string AllDrivesMacro = "%AllDrives%";

		#region instance variables

		/// <summary>
		/// Assigned only through SetProtectionService; it stays null when the constructor gets no
		/// service. Every forwarding property, proxy call and FDA instrumentation call dereferences
		/// it.
		/// </summary>
		protected IProtectionService _protectionService;
		/// <summary>
		/// Assigned only when the constructor receives a non-null service; protected so subclasses
		/// can read it.
		/// </summary>
		protected BrainApplicationContext _brainApplicationContext;

		/// <summary>
		/// Created last in the constructor and only when a service is supplied, so it is null
		/// otherwise. HandleSetUiReady checks for a service before using it; HandleSaveProxy relies
		/// on it being set.
		/// </summary>
		protected SettingsHelper SettingsHelper;

		/// <summary>
		/// Holds the last suppressible message sent for each runtime message type. It also serves
		/// as the lock for InvokeAction, and it gains one entry per distinct type and never drops
		/// entries.
		/// </summary>
		private readonly Dictionary<Type, BaseBrainUIMessage> _typeIndexedLastMessages = new Dictionary<Type, BaseBrainUIMessage>();

		#endregion

		#region Ctor

		/// <summary>
		/// Initializes a new instance of the <see cref="BrainBase"/> class.
		/// </summary>
		public BrainBase(LoggingContext loggingContext, IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
		{
			// The timing context and start time are set before anything that can throw, so
			// LogTiming works even if the rest of construction fails; every later timing entry is
			// measured from this moment.
			_timingsLoggingContext = new LoggingContext(true, "[HybridAppTimings]", "BrainBase.BrainBase");
			_timingsStart = DateTime.UtcNow;
			LogTiming("Create BrainBase");

			// Failures anywhere in setup are logged at Severe and swallowed, so the object is
			// still created, possibly without its service wiring.
			using (var mlog = new MethodLogging(loggingContext, "BrainBase.BrainBase"))
			{
				try
				{
					// Runs before the service check, so language, operating system and documents
					// path exist even without a service; UpdateConfigMessage reads all three.
					DetermineConfigurationParameters(loggingContext);

					// With a null service the formatter, service, context, SetBrain registration
					// and SettingsHelper are all skipped, leaving those fields null.
					if (protectionService != null)
					{
						// Assigns a static, so the formatter applies process-wide to every
						// FileCategory, not just to this brain.
						FileCategory.CategoryRuleFormatter = Helpers.CategoryRuleFormatter.Instance;
						// This runs the virtual OnSetProtectionService from inside the base
						// constructor, before any derived constructor body has run, so an override
						// cannot rely on fields that the derived constructor sets.
						SetProtectionService(loggingContext, protectionService);
						_brainApplicationContext = brainApplicationContext;
						// Hands this instance to the service before construction finishes, so
						// service callbacks can reach the On hooks from here on.
						protectionService.SetBrain(this);

						// Created after the service is assigned and registered, because it is
						// given this brain and uses the service through it.
						SettingsHelper = new SettingsHelper(loggingContext, this);
					}
				}
				catch(Exception ex)
				{
					mlog.LogException(LogLevel.Severe, ex);
				}
			}
		}

		#endregion

		#region Properties
		/// <summary>
		/// The host-side counterpart that shows the UI and performs native actions. It is null
		/// until assigned from outside; InvokeAction and SetMainBundleIdForService check for that,
		/// but most Handle defaults call it directly and rely on their wrapper's catch.
		/// </summary>
		public virtual IBrainPuppet BrainPuppet { get; set; }
		/// <summary>
		/// Subclasses override this to name their page; the base returns an empty string.
		/// </summary>
		public virtual string Page { get { return String.Empty; } }

		/// <summary>
		/// Holds a code such as "en-US" built by DetermineCurrentOsLang, and "en-US" when that
		/// fails.
		/// </summary>
		protected string ApplicationLang { get; set; }
		/// <summary>
		/// Holds "Mac" or "Windows" as set by DetermineOperatingSystem.
		/// </summary>
		public string OperatingSystem { get; set; }
		/// <summary>
		/// Remains null if DetermineOperatingSystem throws before reaching the version assignment.
		/// </summary>
		public Version OperatingSystemVersion { get; set; }
		/// <summary>
		/// Holds the documents path, or the literal "Error" when the lookup failed; it is sent to
		/// the front end in UpdateConfigMessage.
		/// </summary>
		private string UserDocumentsLocation { get; set; }
		/// <summary>
		/// Changes only through UpdatePolicy after construction, where a change triggers a fresh
		/// config message.
		/// </summary>
		protected bool IsCentrallyManagedDevice { get; set; }
		protected bool IsHybridEnabled { get; set; }

		/// <summary>
		/// True only when both flags hold: centrally managed but not hybrid-enabled gives false,
		/// and so does hybrid-enabled without central management.
		/// </summary>
		protected bool IsHybridManagedDevice
		{
			get { return IsCentrallyManagedDevice && IsHybridEnabled; }
		}

		/// <summary>
		/// This and the following getters read the service's current value on every access with no
		/// caching, so each needs a non-null _protectionService.
		/// </summary>
		public CatalogSummary CatalogSummary
		{
			get { return _protectionService.CatalogSummary; }
		}

		public ClientCodeUpdate ClientCodeUpdate
		{
			get { return _protectionService.ClientCodeUpdate; }
		}

		public CurrentActivity CurrentActivity
		{
			get { return _protectionService.CurrentActivity; }
		}

		public CurrentClientStatus CurrentClientStatus
		{
			get { return _protectionService.CurrentClientStatus; }
		}

		public FileProcessingInformation FileProcessingInformation
		{
			// Exposes the service's CurrentFileBeingProcessed under a shorter name.
			get { return _protectionService.CurrentFileBeingProcessed; }
		}

		public TransferProcessingInformation DownloadProcessingInformation
		{
			get { return _protectionService.DownloadProcessingInformation; }
		}

		public RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed
		{
			get { return _protectionService.CurrentRestoreFileBeingProcessed; }
		}

		public LocalDeviceState LocalDeviceState
		{
			get { return _protectionService.LocalDeviceState; }
		}

		public MessageSummary CurrentMessageSummary
		{
			get { return _protectionService.CurrentMessageSummary; }
		}


		public string CurrentNotificationDefinitions
		{
			get { return _protectionService.CurrentNotificationDefinitions; }
		}

		public UserNotificationEventType CurrentUserNotificationEvents
		{
			get { return _protectionService.CurrentUserNotificationEvents; }
		}

		public DeviceLevelIssues DeviceLevelIssues
		{
			get { return _protectionService.DeviceLevelIssues; }
		}

		public DateTime LastCompleteBackupTimeUtc
		{
			get { return _protectionService.LastCompleteBackupTimeUtc; }
		}

		public IssueSummary IssueSummary
		{
			get { return _protectionService.IssueSummary; }
		}

		public ProcessingState VaultEraseProcessingState
		{
			get { return _protectionService.VaultEraseProcessingState; }
		}

		public VaultServerState VaultServerState
		{
			get { return _protectionService.VaultServerState; }
		}

		public int NumberOfFilesRequiringProcessing
		{
			get { return _protectionService.NumberOfFilesRequiringProcessing; }
		}

		public TransferStatus UploadTransferStatus
		{
			get { return _protectionService.UploadTransferStatus; }
		}

		public MessageConnectivityStatus ProtectionServiceConnectivityStatus
		{
			// Reports the service's own ConnectivityStatus.
			get { return _protectionService.ConnectivityStatus; }
		}

		public string VaultServerStateMessage
		{
			get { return _protectionService.VaultServerStateMessage; }
		}
		#endregion

		/// <summary>
		/// Sends a message to the front end, skipping it when it repeats the last payload of its
		/// type and asks to be suppressed.
		/// </summary>
		public void InvokeAction(LoggingContext loggingContext, BaseBrainUIMessage message)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "BrainBase.InvokeAction"))
			{
				// With no puppet or no message nothing is sent and nothing is recorded, so a later
				// message is never compared against a dropped one.
				if (BrainPuppet != null && message != null)
				{
					// The lock covers the lookup, the index update and the send itself, so
					// concurrent callers send one at a time and cannot both pass the payload check
					// for the same type.
					lock (_typeIndexedLastMessages)
					{
						// Keyed by runtime type, so two subclasses of one message base are tracked
						// separately.
						var messageType = message.GetType();
						var shouldSuppressMessage = false;
						// Only opt-in messages are compared and recorded; other messages are
						// always sent and leave the stored entry for their type untouched.
						if (message.SuppressIfPossible)
						{
							BaseBrainUIMessage lastMatchingTypeMessage = null;
							if (_typeIndexedLastMessages.TryGetValue(messageType, out lastMatchingTypeMessage))
							{
								// HasSamePayloadAs decides equality, so what counts as a repeat is
								// defined by each message type.
								shouldSuppressMessage = lastMatchingTypeMessage.HasSamePayloadAs(message);
							}
							//Always update the index, less expensive than checking before updating
							_typeIndexedLastMessages[messageType] = message;
						}
						// Example: A then B of one type, both suppressible, with equal payloads
						// gives one send and B stored; a third message C with a different payload
						// is sent and replaces B.
						if (!shouldSuppressMessage)
						{
							BrainPuppet.InvokeFrontEndAction(loggingContext, message);
						}
						else
						{
							// The check keeps string.Format from running when debug logging is
							// off.
							if (methodLogging.IsLogging(LogLevel.Debug))
							{
								methodLogging.Log(LogLevel.Debug, "Suppressing message.", string.Format("Message of {0} has same payload as previous message.", messageType));
							}
						}
					}
				}
			}
		}

		#region Starting Hybrid GUI Anomitaly Instrumentation
		#region members

		/// <summary>
		/// Logs under the timings tag; created in the constructor ahead of all other setup.
		/// </summary>
		private LoggingContext _timingsLoggingContext;
		/// <summary>
		/// The zero point for every elapsed time written by LogTiming.
		/// </summary>
		private DateTime _timingsStart;
		/// <summary>
		/// A private lock just for timing entries, separate from the message index lock.
		/// </summary>
		private readonly object _timingsLockObject = new object();

		#endregion

		/// <summary>
		/// Logs timing details.
		/// </summary>
		/// <param name="source">Label indicating timing event</param>
		public void LogTiming(string source)
		{
			// Serializes entries from concurrent callers so each elapsed time is taken and written
			// as one step.
			lock (_timingsLockObject)
			{
				using (var methodLogging = new MethodLogging(_timingsLoggingContext, "BrainBase.LogTiming"))
				{
					// The elapsed time is a TimeSpan in its default string form; 1.5 seconds after
					// construction logs as "00:00:01.5000000" beside the source label.
					methodLogging.Log(LogLevel.Debug, (DateTime.UtcNow - _timingsStart).ToString(), source);
				}
			}
		}
		#endregion Hybrid GUI Anomitaly Instrumentation

		/// <summary>
		/// Sets the protection service.
		/// </summary>
		/// <param name="loggingContext">The logging context.</param>
		/// <param name="protectionService">The protection service.</param>
		public void SetProtectionService(LoggingContext loggingContext, IProtectionService protectionService)
		{
			// Assigns the service first and then calls the hook, so an override sees the new
			// service. If the hook throws, the error is logged at Severe and the assignment stays
			// in place.
			using (var mlog = new MethodLogging(loggingContext, "BrainBase.SetProtectionService"))
			{
				try
				{
					_protectionService = protectionService;
					OnSetProtectionService(loggingContext);
				}
				catch (Exception ex)
				{
					mlog.LogException(LogLevel.Severe, ex);
				}
			}
		}

		/// <summary>
		/// Called when the protection service is set
		/// </summary>
		/// <param name="loggingContext"></param>
		public virtual void OnSetProtectionService(LoggingContext loggingContext)
		{
		}

	  #region Front-end Messages

		/// <summary>
		/// Handles the request to update the configuration.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleRequestToUpdateConfig(LoggingContext loggingContext)
		{
			// Builds a snapshot of language, operating system, documents path, three localized
			// status strings and both policy flags, then sends it straight through BrainPuppet,
			// bypassing InvokeAction's repeat check. HandleSetUiReady calls it, and UpdatePolicy
			// calls it when a flag changes; if BrainPuppet is null the catch logs at Severe.
			using (var mlog = new MethodLogging(loggingContext, "BrainBase.HandleRequestToSetLocale"))
			{
				try
				{
					// The policy flags are read when this runs, so a call made from UpdatePolicy
					// carries the values it has just stored.
					var updateConfigMessage = new UpdateConfigMessage(ApplicationLang, OperatingSystem, UserDocumentsLocation,
					ResourceHelper.GetResourceString(StringNames.ActiveText), ResourceHelper.GetResourceString(StringNames.ActivatedText),
					ResourceHelper.GetResourceString(StringNames.NotReadyText), IsCentrallyManagedDevice, IsHybridEnabled);

					BrainPuppet.InvokeFrontEndAction(loggingContext, updateConfigMessage);
				}
				catch (Exception ex)
				{
					mlog.LogException(LogLevel.Severe, ex);
				}
			}
		}

        /// <summary>
        /// Sends the main bundle id to the protection service.
        /// </summary>
        /// <param name="loggingContext">The logging context.</param>
        public void SetMainBundleIdForService(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "BrainBase.SetMainBundleIdForService"))
            {
                try
                {
                    // Without a puppet there is no bundle id to read, so the call returns quietly
                    // with nothing logged.
                    if(this.BrainPuppet != null)
                    {
                        var appMainBundleId = this.BrainPuppet.GetApplicationMainBundleId(loggingContext);
                        methodLogging.Log(LogLevel.Debug, $"Sending application main bundle id {appMainBundleId} to service");
                        // The two trailing nulls pass no completion handler and no user state, so
                        // nothing here learns whether the service accepted the id.
                        this._protectionService.SetMainBundleIdForMacApplication(loggingContext, appMainBundleId, null, null);
                    }
                }
                catch (Exception ex)
                {
                    // Logged at Warn rather than Severe, so a failure here does not disturb the
                    // rest of startup.
                    methodLogging.LogException(LogLevel.Warn, "Failed to send main bundle id to service", ex);
                }
            }
        }

        /// <summary>
        /// Subclasses override this to reload policies; UpdatePolicy calls it while the device is
        /// hybrid-managed or after a switch to self-managed.
        /// </summary>
        public virtual void RefreshPolicies(LoggingContext loggingContext)
        {
        }

        /// <summary>
        /// Applies the device's policy flags, then sends a config message if either flag changed,
        /// fires the banner hook if the banner choice changed, and refreshes policies when needed.
        /// </summary>
        public void UpdatePolicy(LoggingContext loggingContext, bool isCentrallyManagedDevice, bool isHybridEnabled, bool policySwitchedFromHybridToSelf)
        {
            using (var mlog = new MethodLogging(loggingContext, "BrainBase.UpdatePolicy"))
            {
                mlog.Log(LogLevel.Debug, "UpdatePolicy");
                try
                {
                    // Set when either policy flag differs from the stored value, so one config
                    // message covers both changes.
                    var refreshDcLocalConfig = false;

                    // The property is written before the display choice is computed, because
                    // IsHybridManagedDevice reads it.
                    if (this.IsCentrallyManagedDevice != isCentrallyManagedDevice)
                    {
                        this.IsCentrallyManagedDevice = isCentrallyManagedDevice;
                        refreshDcLocalConfig = true;
                    }

                    if (this.IsHybridEnabled != isHybridEnabled)
                    {
                        this.IsHybridEnabled = isHybridEnabled;
                        refreshDcLocalConfig = true;
                    }

                    // The banner is shown only when the user has not dismissed it and the device
                    // is hybrid-managed. Example: flags true and true with no dismissal gives
                    // true; after a dismissal it gives false.
                    var displayHybridPolicyMessage = !UIHelpers.GetHybridPolicyMsgDismissed() && this.IsHybridManagedDevice;
                    // The hook fires only on a change, so repeated updates with the same outcome
                    // do not call it again.
                    if (displayHybridPolicyMessage != this.DisplayHybridPolicyMessage)
                    {
                        this.DisplayHybridPolicyMessage = displayHybridPolicyMessage;
                        this.OnDisplayHybridPolicyMessageChanged(loggingContext);
                    }

                    // Sent after the flags are stored, so the front end receives the new values.
                    if (refreshDcLocalConfig)
                    {
                        this.HandleRequestToUpdateConfig(loggingContext);
                    }

                    // Uses the parameters, which equal the stored flags by this point. The refresh
                    // runs on every call while both are true, even when nothing changed, and also
                    // whenever the policy switched from hybrid to self-managed.
                    if ((isCentrallyManagedDevice && isHybridEnabled) || policySwitchedFromHybridToSelf)
                    {
                        this.RefreshPolicies(loggingContext);
                    }
                }
                catch (Exception ex)
                {
                    mlog.LogException(LogLevel.Warning, "Error updating policy.", ex);
                }
            }
        }

		/// <summary>
		/// Entry point for log entries written by the front end, using its own log tag. Example
		/// input: {"level":"Debug","message":"loaded"}.
		/// </summary>
		public void LogMessage(string data)
		{
			LoggingContext context = new LoggingContext(true, "[AngularLogEntry]", "Angular Log Entry");

			using (var methodLogging = new MethodLogging(context, "BrainBase.LogMessage"))
			{
				try
				{
					// Malformed JSON is logged here at Warning and never reaches HandleLogMessage.
					var jObject = JObject.Parse(data);
					HandleLogMessage(context, jObject);
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, ex);
				}
			}
		}

		/// <summary>
		/// Handles the log message request from the front-end.
		/// </summary>
		/// <param name="loggingContext">The logging context</param>
		/// <param name="data">The log message data</param>
		public virtual void HandleLogMessage(LoggingContext loggingContext, JObject data)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "BrainBase.HandleLogMessage"))
			{
				try
				{
					// The level name is matched with case-sensitive Enum.Parse, so "Debug" works
					// and "debug" throws. A missing key yields a null token, and ToString on it
					// throws; both cases are caught and logged below.
					methodLogging.Log((LogLevel)Enum.Parse(typeof(LogLevel), data["level"].ToString()), "Angular Log", data["message"].ToString());
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error logging frontend message.", ex);
				}
			}
		}

		/// <summary>
		/// Called once the front end has loaded; the handler call is timed under the startup log
		/// tag.
		/// </summary>
		public void SetUiReady()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppStartup]", "BrainBase.SetUiReady");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SetUiReady"))
			{
				methodLogging.Log(LogLevel.Debug, "SetUiReady");

				try
				{
					LogTiming("Start HandleSetUiReady");
					HandleSetUiReady(context);
					LogTiming("Finish HandleSetUiReady");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error setting UI Ready.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the setting of UI ready for hybrid mode.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleSetUiReady(LoggingContext loggingContext)
		{
			// Config goes first so the page knows language and policy flags before any settings
			// arrive.
			HandleRequestToUpdateConfig(loggingContext);
			// SettingsHelper exists only when a service was supplied, so proxy settings are sent
			// only in that case.
			if (_protectionService != null)
			{
				SettingsHelper.SendProxySettings(loggingContext);
			}
		}

		/// <summary>
		/// This and the similar entry points below share one pattern: a fresh communication log
		/// context, a debug entry, then the virtual handler inside a try with timing entries around
		/// it. The finish entry is written only if the handler returns normally, and exceptions are
		/// logged at Warning and not rethrown.
		/// </summary>
		public void StartScan()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.StartScan");

			using (var methodLogging = new MethodLogging(context, "BrainBase.StartScan"))
			{
				methodLogging.Log(LogLevel.Debug, "StartScan");

				try
				{
					// A thrown handler leaves a start entry with no matching finish, which marks
					// the failure in the timing log.
					LogTiming("Start HandleStartScan");
					HandleStartScan(context);
					LogTiming("Finish HandleStartScan");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error starting scan.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the starting of the device scan.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleStartScan(LoggingContext loggingContext)
		{
		}


		/// <summary>
		/// Entry point for the support action; the base handler does nothing.
		/// </summary>
		public void OpenSupport()
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.OpenSupport");

			using (var methodLogging = new MethodLogging(context, "BrainBase.OpenSupport"))
			{
				methodLogging.Log(LogLevel.Debug, "OpenSupport");

				try
				{
					LogTiming("Start HandleOpenSupport");
					HandleOpenSupport(context);
					LogTiming("Finish HandleOpenSupport");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error opening support.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the opening of support.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleOpenSupport(LoggingContext loggingContext)
		{
		}

		/// <summary>
		/// Parses inside the try, so malformed activation JSON is logged at Warning and the handler
		/// is not called. The raw text is also written to the debug log.
		/// </summary>
		public void SendActivationInfo(string data)
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SendActivationInfo");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SendActivationInfo"))
			{
				methodLogging.Log(LogLevel.Debug, "OpenSupport", data);

				try
				{
					LogTiming("Start HandleSendActivationInfo");
					HandleSendActivationInfo(context, JObject.Parse(data));
					LogTiming("Finish HandleSendActivationInfo");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error sending activation info.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the sending of the activation data to the service.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Data for solution activation</param>
		public virtual void HandleSendActivationInfo(LoggingContext loggingContext, JObject data)
		{
		}


		/// <summary>
		/// Entry point for opening the full disk access settings, timed like the other calls.
		/// </summary>
		public void OpenFdaPreferences()
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.OpenFdaPreferences");

			using (var methodLogging = new MethodLogging(context, "BrainBase.OpenFdaPreferences"))
			{
				methodLogging.Log(LogLevel.Debug, "OpenFdaPreferences");

				try
				{
					LogTiming("Start OpenFdaPreferences");
					HandleOpenFdaPreferences(context);
					LogTiming("Finish OpenFdaPreferences");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error opening Fda preferences.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the opening of the full disk access preferences.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleOpenFdaPreferences(LoggingContext loggingContext)
		{
			// Opens the settings first, then tells the page it is no longer waiting on that step.
			BrainPuppet.OpenFdaPreferences(loggingContext);
			// The false value clears the front end's waiting flag for the preferences step and
			// goes straight through BrainPuppet, not through InvokeAction.
			BrainPuppet.InvokeFrontEndAction(loggingContext, new BooleanUIMessage(MessageType.SET_FDA_PREFERENCES_WAITING, BooleanUiMessageDataKey.fdaPreferencesWaiting.ToString(), false));
		}

		/// <summary>
		/// Entry point for the drag-to-grant flow, timed like the other calls.
		/// </summary>
		public void OpenFinderForFdaDrag()
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.OpenFinderForFdaDrag");

			using (var methodLogging = new MethodLogging(context, "BrainBase.OpenFinderForFdaDrag"))
			{
				methodLogging.Log(LogLevel.Debug, "OpenFinderForFdaDrag");

				try
				{
					LogTiming("Start OpenFinderForFdaDrag");
					HandleOpenFinderForFdaDrag(context);
					LogTiming("Finish OpenFinderForFdaDrag");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error opening Fda finder for Fda Drag.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the opening of the finder for the full disk access drag.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleOpenFinderForFdaDrag(LoggingContext loggingContext)
		{
			// As with the preferences step, the native action comes first and the waiting flag is
			// cleared after it.
			BrainPuppet.OpenFinderForFdaDrag(loggingContext);
			// Sends false for the finder-applications waiting flag, directly through BrainPuppet.
			BrainPuppet.InvokeFrontEndAction(loggingContext, new BooleanUIMessage(MessageType.SET_FINDER_APPLICATIONS_WAITING, BooleanUiMessageDataKey.finderApplicationsWaiting.ToString(), false));
		}




		#region Close

		/// <summary>
		/// Entry point for closing the app; the base handler forwards to the host.
		/// </summary>
		public void CloseApp()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.CloseApp");

			using (var methodLogging = new MethodLogging(context, "BrainBase.CloseApp"))
			{
				methodLogging.Log(LogLevel.Debug, "CloseApp");

				try
				{
					LogTiming("Start HandleCloseApp");
					HandleCloseApp(context);
					LogTiming("Finish HandleCloseApp");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error closing application.", ex);
				}
			}
		}

		/// <summary>
		/// Handles application close.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleCloseApp(LoggingContext loggingContext)
		{
			// Relies on BrainPuppet being set; if it is null, CloseApp catches and logs the
			// failure.
			BrainPuppet.CloseApp(loggingContext);
		}

		/// <summary>
		/// There is no virtual handler here: the host is told directly that closing needs no
		/// confirmation.
		/// </summary>
		public void SetUnsupportedBrowser()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SetUnsupportedBrowser");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SetUnsupportedBrowser"))
			{
				methodLogging.Log(LogLevel.Debug, "SetUnsupportedBrowser");

				try
				{
					LogTiming("Start SetUnsupportedBrowser");
					// Subclasses cannot change this behaviour, since the call is made from the
					// non-virtual method itself.
					BrainPuppet.DontRequireCloseConfirmation(context);
					LogTiming("Finish SetUnsupportedBrowser");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error closing application.", ex);
				}
			}
		}

		#endregion


    #region Protect

		/// <summary>
		/// Entry point for choosing a folder to protect. The JSON may carry categoryName,
		/// categoryExtensions and isInclusionRule.
		/// </summary>
		public void SelectProtectLocation(string inputJsonString)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SelectProtectLocation");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SelectProtectLocation"))
			{
				methodLogging.Log(LogLevel.Debug, "SelectProtectLocation", inputJsonString);

				string inputCategoryName;
				string inputCategoryExtensions;
				bool isInclusionRule;

				// ParseProtectCategory catches its own parse and field errors, so it is called
				// outside the try. Bad input still reaches the handler, carrying the default
				// values.
				this.ParseProtectCategory(inputJsonString, out inputCategoryName, out inputCategoryExtensions, out isInclusionRule);

				try
				{
					LogTiming("Start HandleSelectProtectLocation");
					HandleSelectProtectLocation(context, inputCategoryName, inputCategoryExtensions, isInclusionRule);
					LogTiming("Finish HandleSelectProtectLocation");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error handling selection of protect location.", ex);
				}
			}
		}

		/// <summary>
		/// Same input shape as SelectProtectLocation, but the base handler does nothing.
		/// </summary>
		public void ProtectAllDrivesForCategory(string inputJsonString)
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.ProtectAllDrivesForCategory");

			using (var methodLogging = new MethodLogging(context, "BrainBase.ProtectAllDrivesForCategory"))
			{
				methodLogging.Log(LogLevel.Debug, "ProtectAllDrivesForCategory", inputJsonString);

				string inputCategoryName;
				string inputCategoryExtensions;
				bool isInclusionRule;

				// The parsed name is also placed in the failure message below, so a logged error
				// shows which category was involved.
				this.ParseProtectCategory(inputJsonString, out inputCategoryName, out inputCategoryExtensions, out isInclusionRule);

				try
				{
					LogTiming("Start HandleProtectAllDrivesForCategory");
					HandleProtectAllDrivesForCategory(context, inputCategoryName, inputCategoryExtensions, isInclusionRule);
					LogTiming("Finish HandleProtectAllDrivesForCategory");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, string.Format("Error handling protection of all drives for category {0}.", inputCategoryName), ex);
				}
			}
		}

		/// <summary>
		/// Reads the three category fields one at a time, so a missing or malformed field keeps its
		/// default while the others still load.
		/// </summary>
		private void ParseProtectCategory(string inputJsonString, out string categoryName, out string categoryExtensions, out bool isInclusionRule)
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.ParseProtectCategory");

			using (var methodLogging = new MethodLogging(context, "BrainBase.ParseProtectCategory"))
			{
				// Defaults: empty name, null extensions and an inclusion rule. Input that is not a
				// JSON object returns all three unchanged.
				categoryName = String.Empty;
				categoryExtensions = null;
				isInclusionRule = true;

				JObject parsedObject;
				try
				{
					parsedObject = JObject.Parse(inputJsonString);
				}
				catch (Exception)
				{
					// Returns with every output at its default; nothing is logged for the failed
					// parse.
					return;
				}

				try
				{
					// A missing key gives a null token, and ToString then throws; the empty catch
					// keeps the empty-string default.
					categoryName = parsedObject["categoryName"].ToString();
				}
				catch (Exception) { }

				try
				{
					// If this key is missing the extensions stay null, unlike the name, which
					// stays empty.
					categoryExtensions = parsedObject["categoryExtensions"].ToString();
				}
				catch (Exception) { }

				try
				{
					// If the value cannot be read as a boolean the cast throws, and the flag stays
					// true, so a bad value leaves the selection as an inclusion.
					isInclusionRule = (bool)parsedObject["isInclusionRule"];
				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Handles the selection of a protect location.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="categoryName">The category name</param>
		/// <param name="categoryExtensions">The category extensions</param>
		/// <param name="isInclusionRule">Whether to include or exclude the selection from backup</param>
		public virtual void HandleSelectProtectLocation(LoggingContext loggingContext, string categoryName, string categoryExtensions, bool isInclusionRule)
		{
			// Opens the folder browser with OnFolderSelected as the callback, together with the
			// category values that the callback receives back as objects.
			BrainPuppet.OpenProtectFolderBrowser(loggingContext, OnFolderSelected, categoryName, categoryExtensions, isInclusionRule);
		}

		/// <summary>
		/// Handles the protection of all drives for a given category name.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="categoryName">The category name</param>
		/// <param name="categoryExtensions">The category extensions</param>
		/// <param name="isInclusionRule">Whether to include or exclude the selection from backup</param>
		public virtual void HandleProtectAllDrivesForCategory(LoggingContext loggingContext, string categoryName, string categoryExtensions, bool isInclusionRule)
		{
		}

		#endregion


		#region Restore

		/// <summary>
		/// Entry point for choosing where restored files go, timed like the other calls.
		/// </summary>
		public void SelectRestoreLocation()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SelectRestoreLocation");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SelectRestoreLocation"))
			{
				methodLogging.Log(LogLevel.Debug, "SelectRestoreLocation");

				try
				{
					LogTiming("Start HandleSelectRestoreLocation");
					HandleSelectRestoreLocation(context);
					LogTiming("Finish HandleSelectRestoreLocation");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error selecting restore location.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the selection of a restore location.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleSelectRestoreLocation(LoggingContext loggingContext)
		{
		  // The browser reports the chosen folder through OnRestoreLocationSelected.
		  BrainPuppet.OpenRestoreFolderBrowser(loggingContext, OnRestoreLocationSelected);
		}

		#endregion

		#region Categories

		/// <summary>
		/// Parses the category JSON and hands the object to the handler; the base handler does
		/// nothing.
		/// </summary>
		public void UpdateCategory(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.UpdateCategory");

			using (var methodLogging = new MethodLogging(context, "BrainBase.UpdateCategory"))
			{
				methodLogging.Log(LogLevel.Debug, "UpdateCategory", data);

				try
				{
					var deserializedData = JObject.Parse(data);

					LogTiming("Start HandleUpdateCategory");
					HandleUpdateCategory(context, deserializedData);
					LogTiming("Finish HandleUpdateCategory");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error updating category.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the updating of a category.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Category information</param>
		public virtual void HandleUpdateCategory(LoggingContext loggingContext, JObject data)
		{
		}

		/// <summary>
		/// Same pattern as UpdateCategory; a parse failure is logged as a validation error and the
		/// handler is not called.
		/// </summary>
		public void ValidateCategory(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.validateCategory");

			using (var methodLogging = new MethodLogging(context, "BrainBase.validateCategory"))
			{
				methodLogging.Log(LogLevel.Debug, "validateCategory", data);

				try
				{
					var deserializedData = JObject.Parse(data);

					LogTiming("Start HandlevalidateCategory");
					HandleValidateCategory(context, deserializedData);
					LogTiming("Finish HandlevalidateCategory");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error validating category.", ex);
				}
			}
		}

		/// <summary>
		/// Handles validating a category.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Category information</param>
		public virtual void HandleValidateCategory(LoggingContext loggingContext, JObject data)
		{
		}

		/// <summary>
		/// Parses the delete request and passes it on; the base handler does nothing.
		/// </summary>
		public void DeleteCategory(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.DeleteFileCategory");

			using (var methodLogging = new MethodLogging(context, "BrainBase.DeleteFileCategory"))
			{
				methodLogging.Log(LogLevel.Debug, "DeleteFileCategory", data);

				// Declared outside the try but used only inside it, and it stays null when parsing
				// fails.
				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleDeleteCategory");
					HandleDeleteCategory(context, dataObj);
					LogTiming("Finish HandleDeleteCategory");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing deleteFileCategory json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles requests to delete a file category.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Data needed to delete a file category</param>
		public virtual void HandleDeleteCategory(LoggingContext loggingContext, JObject data)
		{
		}
		#endregion

		#region Restore and Search

		/// <summary>
		/// Entry point for browsing restore paths; the base handler does nothing.
		/// </summary>
		public void InitiateRestorePathLookup(string data)
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.InitiateRestorePathLookup");

			using (var methodLogging = new MethodLogging(context, "BrainBase.InitiateRestorePathLookup"))
			{
				methodLogging.Log(LogLevel.Debug, "InitiateRestorePathLookup", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleInitiateRestorePathLookup");
					HandleInitiateRestorePathLookup(context, dataObj);
					LogTiming("Finish HandleInitiateRestorePathLookup");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing loadCatalog json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles request to lookup the selection in the restore path.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Data for the lookup</param>
		public virtual void HandleInitiateRestorePathLookup(LoggingContext loggingContext, JObject data)
		{
		}

		/// <summary>
		/// Entry point for searching restore paths, following the same parse, time and dispatch
		/// pattern.
		/// </summary>
		public void InitiateRestorePathSearch(string data)
		{
			var context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.InitiateRestorePathSearch");

			using (var methodLogging = new MethodLogging(context, "BrainBase.InitiateRestorePathSearch"))
			{
				methodLogging.Log(LogLevel.Debug, "InitiateRestorePathSearch", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleInitiateRestorePathSearch");
					HandleInitiateRestorePathSearch(context, dataObj);
					LogTiming("Finish HandleInitiateRestorePathSearch");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing restore path search json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the request to search through the restore path.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="request">The request data</param>
		public virtual void HandleInitiateRestorePathSearch(LoggingContext loggingContext, JObject request)
		{
		}


		/// <summary>
		/// Entry point for building a restore job from the front end's JSON.
		/// </summary>
		public void CreateRestoreJob(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.CreateRestoreJob");

			using (var methodLogging = new MethodLogging(context, "BrainBase.CreateRestoreJob"))
			{
				methodLogging.Log(LogLevel.Debug, "CreateRestoreJob", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleCreateRestoreJob");
					HandleCreateRestoreJob(context, dataObj);
					LogTiming("Finish HandleCreateRestoreJob");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing CreateRestoreJob json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles request to create a restore job.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="request">The restore data</param>
		public virtual void HandleCreateRestoreJob(LoggingContext loggingContext, JObject request)
		{
		}


		/// <summary>
		/// Entry point for cancelling a restore job; it takes no input.
		/// </summary>
		public void CancelRestoreJob()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.CancelRestoreJob");

			using (var methodLogging = new MethodLogging(context, "BrainBase.CancelRestoreJob"))
			{
				methodLogging.Log(LogLevel.Debug, "CancelRestoreJob");

				try
				{
					LogTiming("Start HandleCancelRestoreJob");
					HandleCancelRestoreJob(context);
					LogTiming("Finish HandleCancelRestoreJob");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error cancelling restore job.", ex);
				}
			}
		}

		/// <summary>
		/// Handles request to cancel restore job.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleCancelRestoreJob(LoggingContext loggingContext)
		{
		}

		/// <summary>
		/// Entry point for cancelling a restore submission, timed like the other calls.
		/// </summary>
		public void CancelRestoreSubmission()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.CancelRestoreSubmission");

			using (var methodLogging = new MethodLogging(context, "BrainBase.CancelRestoreSubmission"))
			{
				methodLogging.Log(LogLevel.Debug, "CancelRestoreSubmission");

				try
				{
					LogTiming("Start HandleCancelRestoreSubmission");
					HandleCancelRestoreSubmission(context);
					LogTiming("Finish HandleCancelRestoreSubmission");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error cancelling restore Submission.", ex);
				}
			}
		}

		/// <summary>
		/// The base does nothing; subclasses override it to cancel a submission.
		/// </summary>
		public virtual void HandleCancelRestoreSubmission(LoggingContext loggingContext)
		{
		}

		/// <summary>
		/// Entry point for starting a restore. Its timing pair is labelled Start and Stop rather
		/// than Start and Finish.
		/// </summary>
		public void StartRestore(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.StartRestore");

			using (var methodLogging = new MethodLogging(context, "BrainBase.StartRestore"))
			{
				methodLogging.Log(LogLevel.Debug, "StartRestore", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleStartRestore");
					HandleStartRestore(context, dataObj);
					LogTiming("Stop HandleStartRestore");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error starting restore job.", ex);
				}
			}
		}

		/// <summary>
		/// Handles request to start restore.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Restore job data</param>
		public virtual void HandleStartRestore(LoggingContext loggingContext, JObject data)
		{
		}
		#endregion

		#region File Issues

		/// <summary>
		/// Entry point for acting on file issues, passing the parsed JSON through to the handler.
		/// </summary>
		public void ResolveFileIssues(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.ResolveFileIssues");

			using (var methodLogging = new MethodLogging(context, "BrainBase.ResolveFileIssues"))
			{
				methodLogging.Log(LogLevel.Debug, "ResolveFileIssues", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleResolveFileIssues");
					HandleResolveFileIssues(context, dataObj);
					LogTiming("Finish HandleResolveFileIssues");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing file resolution details.", ex);
				}
			}
		}

		/// <summary>
		/// Handles the resolution of file issues.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">File resolution data</param>
		public virtual void HandleResolveFileIssues(LoggingContext loggingContext, JObject data)
		{
		}

		/// <summary>
		/// Entry point for the restorability check; it takes no input.
		/// </summary>
		public void InitiateConfirmRestorability()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.InitiateConfirmRestorability");

			using (var methodLogging = new MethodLogging(context, "BrainBase.InitiateConfirmRestorability"))
			{
				methodLogging.Log(LogLevel.Debug, "InitiateConfirmRestorability");

				try
				{
					LogTiming("Start HandleInitiateConfirmRestorability");
					HandleInitiateConfirmRestorability(context);
					LogTiming("Finish HandleInitiateConfirmRestorability");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error confirming restorability.", ex);
				}
			}
		}

		/// <summary>
		/// Handles request to confirm restorability.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleInitiateConfirmRestorability(LoggingContext loggingContext)
		{
		}
		#endregion

		#endregion Front-end Messages

		#region Configuration

		/// <summary>
		/// Runs the three detections in order. Each one catches its own errors and stores a
		/// fallback, so all three always run.
		/// </summary>
		private void DetermineConfigurationParameters(LoggingContext loggingContext)
		{
			DetermineCurrentOsLang(loggingContext);
			DetermineOperatingSystem(loggingContext);
			DetermineUserDocumentsLoc(loggingContext);
		}
		#endregion Configuration


		/// <summary>
		/// Entry point for activation, passing the parsed JSON through to the handler.
		/// </summary>
		public void InitiateActivation(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.InitiateActivation");

			using (var methodLogging = new MethodLogging(context, "BrainBase.InitiateActivation"))
			{
				methodLogging.Log(LogLevel.Debug, "InitiateActivation", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleInitiateActivation");
					HandleInitiateActivation(context, dataObj);
					LogTiming("Finish HandleInitiateActivation");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing InitiateActivation json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles initiate activation requests from the front-end.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Activation data</param>
		public virtual void HandleInitiateActivation(LoggingContext loggingContext, JObject data)
		{
		}


		/// <summary>
		/// Parses the proxy JSON and passes it to HandleSaveProxy; failures are logged at Warning.
		/// </summary>
		public void SaveProxy(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SaveProxy");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SaveProxy"))
			{
				methodLogging.Log(LogLevel.Debug, "SaveProxy", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleSaveProxy");
					HandleSaveProxy(context, dataObj);
					LogTiming("Finish HandleSaveProxy");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing SaveProxy json.", ex);
				}
			}
		}

		/// <summary>
		/// Not virtual: it always forwards to SettingsHelper, which exists only when a service was
		/// supplied at construction.
		/// </summary>
		public void HandleSaveProxy(LoggingContext loggingContext, JObject data)
		{
			
			SettingsHelper.HandleSaveProxy(loggingContext, data);
		}

		/// <summary>
		/// Entry point for a vault erase request, following the same parse and dispatch pattern.
		/// </summary>
		public void InitiateVaultErase(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.InitateVaultErase");

			using (var methodLogging = new MethodLogging(context, "BrainBase.InitateVaultErase"))
			{
				methodLogging.Log(LogLevel.Debug, "InitateVaultErase", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleInitiateVaultErase");
					HandleInitiateVaultErase(context, dataObj);
					LogTiming("Finish HandleInitiateVaultErase");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing InitateVaultErase json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles initiate vault erase requests from the front-end.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Vault erase data</param>
		public virtual void HandleInitiateVaultErase(LoggingContext loggingContext, JObject data)
		{
		}


		/// <summary>
		/// Entry point for cancelling a vault erase; it takes no input.
		/// </summary>
		public void CancelVaultErase()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.CancelVaultErase");

			using (var methodLogging = new MethodLogging(context, "BrainBase.CancelVaultErase"))
			{
				methodLogging.Log(LogLevel.Debug, "CancelVaultErase");

				try
				{
					LogTiming("Start HandleCancelVaultErase");
					HandleCancelVaultErase(context);
					LogTiming("Finish HandleCancelVaultErase");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error handling vault erase cancel.", ex);
				}
			}
		}

		/// <summary>
		/// Handles request to cancel vault erase.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		public virtual void HandleCancelVaultErase(LoggingContext loggingContext)
		{
		}


		/// <summary>
		/// Entry point for recent activity details, passing the parsed JSON through to the handler.
		/// </summary>
		public void GetRecentActivityDetails(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.GetRecentActivityDetails");

			using (var methodLogging = new MethodLogging(context, "BrainBase.GetRecentActivityDetails"))
			{
				methodLogging.Log(LogLevel.Debug, "GetRecentActivityDetails", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleGetRecentActivityDetails");
					HandleGetRecentActivityDetails(context, dataObj);
					LogTiming("Finish HandleGetRecentActivityDetails");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing GetRecentActivityDetails json.", ex);
				}
			}
		}

		/// <summary>
		/// Handles a request to get the details about recent jobs.
		/// </summary>
		/// <param name="loggingContext">Logging context</param>
		/// <param name="data">Processing details data</param>
		public virtual void HandleGetRecentActivityDetails(LoggingContext loggingContext, JObject data)
		{
		}


		#region settings

		/// <summary>
		/// Entry point for reading settings; the base handler does nothing.
		/// </summary>
		public void GetSettings()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.GetSettings");

			using (var methodLogging = new MethodLogging(context, "BrainBase.GetSettings"))
			{
				methodLogging.Log(LogLevel.Debug, "GetSettings");

				try
				{
					LogTiming("Start HandleGetSettings");
                    HandleGetSettings(context);
					LogTiming("Finish HandleGetSettings");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error handling GetSettings.", ex);
				}
			}
		}

		/// <summary>
		/// The base does nothing; subclasses override it to gather settings.
		/// </summary>
		public virtual void HandleGetSettings(LoggingContext loggingContext)
		{
		}


		/// <summary>
		/// Entry point for saving settings from the front end's JSON.
		/// </summary>
		public void SaveSettings(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SaveSettings");

			using (var methodLogging = new MethodLogging(context, "BrainBase.SaveSettings"))
			{
				methodLogging.Log(LogLevel.Debug, "SaveSettings", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleSaveSettings");
					HandleSaveSettings(context, dataObj);
					LogTiming("Finish HandleSaveSettings");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing json for SaveSettings.", ex);
				}
			}
		}

		/// <summary>
		/// The base does nothing; subclasses override it to store the parsed settings.
		/// </summary>
		public virtual void HandleSaveSettings(LoggingContext loggingContext, JObject request)
		{
		}
		#endregion settings

		/// <summary>
		/// Entry point for looking up file issues, with the same parse and dispatch pattern.
		/// </summary>
		public void InitiateFileIssuesLookup(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.InitiateFileIssuesLookup");

			using (var methodLogging = new MethodLogging(context, "BrainBase.InitiateFileIssuesLookup"))
			{
				methodLogging.Log(LogLevel.Debug, "InitiateFileIssuesLookup", data);

				try
				{
					var jObject = JObject.Parse(data);
					LogTiming("Start HandleInitiateFileIssuesLookup");
					HandleInitiateFileIssuesLookup(context, jObject);
					LogTiming("Finish HandleInitiateFileIssuesLookup");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing json for InitiateFileIssuesLookup.", ex);
				}
			}
		}

		/// <summary>
		/// The base does nothing; subclasses override it to run the lookup.
		/// </summary>
		public virtual void HandleInitiateFileIssuesLookup(LoggingContext loggingContext, JObject request)
		{
		}

		/// <summary>
		/// Entry point for alert commands, passing the parsed JSON through to the handler.
		/// </summary>
		public void ExecuteAlertCommand(string data)
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.ExecuteAlertCommand");

			using (var methodLogging = new MethodLogging(context, "BrainBase.ExecuteAlertCommand"))
			{
				methodLogging.Log(LogLevel.Debug, "ExecuteAlertCommand", data);

				JObject dataObj = null;
				try
				{
					dataObj = JObject.Parse(data);
					LogTiming("Start HandleExecuteAlertCommand");
					HandleExecuteAlertCommand(context, dataObj);
					LogTiming("Finish HandleExecuteAlertCommand");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error parsing json for ExecuteAlertCommand.", ex);
				}
			}
		}

		/// <summary>
		/// The base does nothing; subclasses override it to carry out the command.
		/// </summary>
		public virtual void HandleExecuteAlertCommand(LoggingContext loggingContext, JObject request)
		{
		}


		/// <summary>
		/// Entry point for opening the website link, timed like the other calls.
		/// </summary>
		public void VisitWebsiteLink()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.VisitWebsiteLink");

			using (var methodLogging = new MethodLogging(context, "BrainBase.VisitWebsiteLink"))
			{
				methodLogging.Log(LogLevel.Debug, "VisitWebsiteLink");

				try
				{
					LogTiming("Start HandleVisitWebsiteLink");
					HandleVisitWebsiteLink(context);
					LogTiming("Finish HandleVisitWebsiteLink");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error Visiting Website Link.", ex);
				}
			}
		}

		/// <summary>
		/// Forwards to the host and relies on BrainPuppet being set.
		/// </summary>
		public virtual void HandleVisitWebsiteLink(LoggingContext loggingContext)
		{
			BrainPuppet.VisitWebsiteLink(loggingContext);
		}


		/// <summary>
		/// Entry point for showing the license terms; its failure message is shared with the
		/// website-link call.
		/// </summary>
		public void ViewLicenseTermsOfServices()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.ViewLicenseTermsOfServices");

			using (var methodLogging = new MethodLogging(context, "BrainBase.ViewLicenseTermsOfServices"))
			{
				methodLogging.Log(LogLevel.Debug, "ViewLicenseTermsOfServices");

				try
				{
					LogTiming("Start HandleViewLicenseTermsOfServices");
					HandleViewLicenseTermsOfServices(context);
					LogTiming("Finish HandleViewLicenseTermsOfServices");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error Visiting Website Link.", ex);
				}
			}
		}

		/// <summary>
		/// Forwards to the host and relies on BrainPuppet being set.
		/// </summary>
		public virtual void HandleViewLicenseTermsOfServices(LoggingContext loggingContext)
		{
			BrainPuppet.ViewLicenseTermsOfServices(loggingContext);
		}



		/// <summary>
		/// Entry point for the about dialog; the base handler does nothing.
		/// </summary>
		public void OpenAboutModal()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.OpenAboutModal");

			using (var methodLogging = new MethodLogging(context, "BrainBase.OpenAboutModal"))
			{
				methodLogging.Log(LogLevel.Debug, "OpenAboutModal");

				try
				{
					LogTiming("Start HandleOpenAboutModal");
					HandleOpenAboutModal(context);
					LogTiming("Finish HandleOpenAboutModal");
				}
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Error opening about modal.", ex);
				}
			}
		}

		/// <summary>
		/// The base does nothing; subclasses override it to show the dialog.
		/// </summary>
		public virtual void HandleOpenAboutModal(LoggingContext loggingContext)
		{
		}

		/// <summary>
		/// Sends the page two full-disk-access values: whether the instructions are hidden, and
		/// whether the modal applies at all.
		/// </summary>
		public void RequestFdaDisplayParams()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.RequestFdaDisplayParams");

			using (var methodLogging = new MethodLogging(context, "BrainBase.RequestFdaDisplayParams"))
			{
				methodLogging.Log(LogLevel.Debug, "RequestHideFdaInstructions");

				// Each message has its own try, so a failure sending the first still lets the
				// second go out.
				try
				{
					// Make request for hide fda instructions
          BrainPuppet.InvokeFrontEndAction(context, 
            new BooleanUIMessage(MessageType.SET_HIDE_FDA_INSTRUCTIONS, 
            BooleanUiMessageDataKey.hideFdaInstructions.ToString(), 
            MacOsFullDiskAccessHelpers.HideFdaInstruction));
        }
				catch (Exception ex)
				{
					methodLogging.LogException(LogLevel.Warning, "Unexpected error during request for hide fda instructions.", ex);
				}

        // Make request for fdaApplicable
				methodLogging.Log(LogLevel.Debug, "RequestFdaApplicable");

				// NeedToShowFdaModal is evaluated while the message is being built, so an error
				// inside it is caught here too.
				try
				{
          BrainPuppet.InvokeFrontEndAction(context, 
            new BooleanUIMessage(MessageType.SET_FDA_APPLICABLE, 
            BooleanUiMessageDataKey.fdaApplicable.ToString(), 
            MacOsFullDiskAccessHelpers.NeedToShowFdaModal(context)));
        }
        catch (Exception ex)
        {
          // Logged at Warning, like the first send; neither failure is rethrown.
          methodLogging.LogException(LogLevel.Warning, "Unexpected error during request for fdaApplicable", ex);
        }
      }
		}

		/// <summary>
		/// Entry point for storing the user's choice to hide the full-disk-access instructions.
		/// </summary>
		public void SaveHideFdaInstructions(string data)
		{
      LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.SaveHideFdaInstructions");

      using (var methodLogging = new MethodLogging(context, "BrainBase.SaveHideFdaInstructions"))
      {
        methodLogging.Log(LogLevel.Debug, "SaveHideFdaInstructions");

        JObject dataObj = null;
        try
        {
          // A parse failure is logged and nothing is written to configuration.
          dataObj = JObject.Parse(data);
          this.LogTiming("Start HandleSaveHideFdaInstructions");
          this.HandleSaveHideFdaInstructions(context, dataObj);
          this.LogTiming("Finish HandleSaveHideFdaInstructions");
        }
        catch (Exception ex)
        {
          methodLogging.LogException(LogLevel.Warning, "Error parsing json for saving hide fda instructions.", ex);
        }
      }
    }

    /// <summary>
    /// Reads the boolean "value" field and saves it into the local client settings section.
    /// </summary>
    public virtual void HandleSaveHideFdaInstructions(LoggingContext loggingContext, JObject request)
    {
      // Loads the section with a new default object as fallback, so the write below has something
      // to update even if nothing is stored yet.
      var dcLocalConfiguration =
        DalvabexConfiguration.GetDynamicConfiguration<ClientLocalConfiguration>("Policy",
          "ClientLocalSettings", new ClientLocalConfiguration());

      // If the cast fails it throws before anything is updated, and the calling entry point logs
      // it.
      dcLocalConfiguration.Value.HideFdaInstructionsMac = (bool) request["value"];
      // Writes the changed value back under the shared-settings label; the final true is passed as
      // given.
      dcLocalConfiguration.UpdateConfiguration(loggingContext, dcLocalConfiguration.Value,
        "Local Shared Settings", true);
    }

    /// <summary>
    /// Tells the service that the user has started the full-disk-access instructions.
    /// </summary>
    public void StartFdaUserInteraction()
    {
      LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.StartFdaUserInteraction");

      using (var methodLogging = new MethodLogging(context, "BrainBase.StartFdaUserInteraction"))
      {
        methodLogging.Log(LogLevel.Debug, "StartFdaUserInteraction");

        try
        {
          // An empty payload marks the start, set against the collected payload sent later by
          // FinalizeFdaUserInteraction; no completion handler is passed.
          _protectionService.MacOsFdaInstrumentationCollect(context, "", null, null);
        }
        catch (Exception ex)
        {
          methodLogging.LogException(LogLevel.Warning, "Unexpected error during request to record the start of FDA instructions user interaction.", ex);
        }
      }
    }

    /// <summary>
    /// Passes the front end's interaction payload to the service unparsed.
    /// </summary>
    public void FinalizeFdaUserInteraction(string data)
    {
      LoggingContext context = new LoggingContext(true, "[HybridAppCommunication]", "BrainBase.FinalizeFdaUserInteraction");

      using (var methodLogging = new MethodLogging(context, "BrainBase.FinalizeFdaUserIntereaction"))
      {
        methodLogging.Log(LogLevel.Debug, "FinalizeFdaUserIntereaction");

        try
        {
          // The raw payload goes into the debug log before it is forwarded.
          methodLogging.Log(LogLevel.Debug,
              $"Collected user interaction from fda modal: {data}");
          // Uses the same service call as StartFdaUserInteraction, but with the collected data in
          // place of an empty string.
          _protectionService.MacOsFdaInstrumentationCollect(context, data, null, null);
				}
        catch (Exception ex)
        {
          methodLogging.LogException(LogLevel.Warning, "Unexpected error during request to record the end of FDA instructions user interaction.", ex);
        }
      }
    }

    #region Determination of Lang, OS, and Version

    /// <summary>
    /// Determines the current operating system language from the resource configuration.
    /// Saves the result in a member variable.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    private void DetermineCurrentOsLang(LoggingContext loggingContext)
    {
      // Errors fall back to "en-US", so ApplicationLang is always set after this runs.
      using (var methodLogging = new MethodLogging(loggingContext, "BrainBase.DetermineCurrentOsLang"))
      {
        try
        {
          // Falls back to a fresh default configuration object when none is stored.
          ResourceConfiguration resource = DalvabexConfiguration.GetConfiguration<ResourceConfiguration>("Resources", "ResourcePolicy", new ResourceConfiguration());

          // Lowercases the first two characters and uppercases the next three. Example: "en-us"
          // gives "en" + "-US" = "en-US". A name shorter than five characters makes Substring
          // throw, which selects the fallback, and a longer name keeps only its first five
          // characters.
          ApplicationLang = resource.CultureInfoName.Substring(0, 2).ToLower() + resource.CultureInfoName.Substring(2, 3).ToUpper();
          methodLogging.Log(LogLevel.Checkpoint, "DetermineCurrentOsLang() - storing \"" + ApplicationLang + "\"");
        }
        catch (Exception ex)
        {
          // The failure is logged at Severe before the fallback, so the log shows why "en-US" was
          // chosen.
          methodLogging.LogException(LogLevel.Severe, ex);
          methodLogging.Log(LogLevel.Checkpoint, "DetermineCurrentOsLang() - storing \"en-US\"");
          // The same fallback is used whatever the failure was.
          ApplicationLang = "en-US";
        }
      }
    }

    /// <summary>
    /// Determines current operating system.
    /// Saves the result in a member variable.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    private void DetermineOperatingSystem(LoggingContext loggingContext)
    {
      using (var mlog = new MethodLogging(loggingContext, "BrainBase.DetermineOperatingSystem"))
      {
        try
        {
          // On Mac OS X / macOS, Environment.OSVersion.Platform may return Unix,
          // hence this work around for determining PlatformID.MacOSX
          if (System.Environment.OSVersion.Platform == PlatformID.MacOSX || System.Environment.OSVersion.Platform == PlatformID.Unix)
          {
            // Every platform reported as Unix also lands in this branch, so all of them are
            // recorded as "Mac".
            OperatingSystem = "Mac";
            mlog.Log(LogLevel.Checkpoint, "DetermineOperatingSystem() - storing \"" + OperatingSystem + "\"");
          }
          else
          {
            // Any other platform is recorded as "Windows", and nothing is logged for this branch.
            OperatingSystem = "Windows";
          }
          // Read only after the platform name is set, so an exception above leaves the version
          // unset.
          OperatingSystemVersion = System.Environment.OSVersion.Version;
        }
        catch (Exception ex)
        {
          // The fallback stores "Windows" and leaves OperatingSystemVersion as it was.
          mlog.LogException(LogLevel.Severe, ex);
          mlog.Log(LogLevel.Checkpoint, "DetermineOperatingSystem() - storing \"Windows\"");
          OperatingSystem = "Windows";
        }
      }
    }

    /// <summary>
    /// Gets the user documents location.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    private void DetermineUserDocumentsLoc(LoggingContext loggingContext)
    {
      using (var mlog = new MethodLogging(loggingContext, "BrainBase.DetermineUserDocumentsLoc"))
      {
        try
        {
          // The lookup result, whatever it is, is stored and logged at checkpoint level.
          UserDocumentsLocation = UtilityHelpers.GetMyDocumentsPath();
          mlog.Log(LogLevel.Checkpoint, "DetermineUserDocumentsLoc() - storing \"" + UserDocumentsLocation + "\"");
        }
        catch (Exception ex)
        {
          mlog.LogException(LogLevel.Severe, ex);
          mlog.Log(LogLevel.Checkpoint, "DetermineUserDocumentsLoc() - storing \"Error\"");
          // The literal "Error" is stored instead of leaving the value null, and it reaches the
          // front end in the config message.
          UserDocumentsLocation = "Error";
        }
      }
    }
    #endregion

    #region Protection Service Event Handlers

    /// <summary>
    /// Called when catalog summary changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    ///<param name="catalogSummary">The catalog summary.</param>
    public virtual void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary)
    {
    }

    /// <summary>
    /// Called when client code update changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    ///<param name="clientCodeUpdate">The client code update.</param>
    public virtual void OnClientCodeUpdateChanged(LoggingContext loggingContext, ClientCodeUpdate clientCodeUpdate)
    {
    }

    /// <summary>
    /// Called when current activity changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    ///<param name="currentActivity">The current activity.</param>
    public virtual void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity)
    {
    }

    /// <summary>
    /// Called when current message summary changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    public virtual void OnCurrentMessageSummaryChanged(LoggingContext loggingContext)
    {

    }

    /// <summary>
    /// Called when the current file being processed changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentFileProcessingInformation">The current file being processed</param>
    public virtual void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext,
        FileProcessingInformation currentFileProcessingInformation)
    {
    }

    /// <summary>
    /// Called when the notifier asks to display a notification off a timer.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="eventType">The type of notification event</param>
    public virtual void OnCurrentUserNotificationEvents(LoggingContext loggingContext,
        UserNotificationEventType eventType)
    {
    }

    /// <summary>
    /// Called when the restore file being processed changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="restoreFileProcessingInformation">The restore file being processed</param>
    public virtual void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext,
        RestoreFileProcessingInformation restoreFileProcessingInformation)
    {
    }

    /// <summary>
    /// Called when device level issues change.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="deviceLevelIssues">The state of device level issues</param>
    public virtual void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues) { }

    /// <summary>
    /// Called when file download processing information changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="downloadProcessingInformation">The current download processing information</param>
    public virtual void OnDownloadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation downloadProcessingInformation) { }

    /// <summary>
    /// Called when file processing state changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentState">The current file processing state</param>
    /// <param name="previousState">The previous file processing state</param>
    public virtual void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, 
        ProcessingState previousState) { }

    /// <summary>
    /// Called when the number of files requiring processing changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentCount">The current remaining file count</param>
    public virtual void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount) { }

    /// <summary>
    /// Called when issue summary changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="issueSummary">Issue Summary</param>
		public virtual void OnIssueSummaryChanged(LoggingContext loggingContext, IssueSummary issueSummary) { }

    /// <summary>
    /// Called when file processing upload processing information changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="uploadProcessingInformation">The current upload processing information</param>
    public virtual void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation) { }

    /// <summary>
    /// Called when a folder is selected
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="selectedFolder"></param>
    /// <param name="categoryName"></param>
    /// <param name="categoryExtensions"></param>
    /// <param name="isInclusionRule"></param>
    public virtual void OnFolderSelected(LoggingContext loggingContext, string selectedFolder, object categoryName, object categoryExtensions, object isInclusionRule) { }

    /// <summary>
    /// Called when a restore location is selected
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="selectedFolder"></param>
    public virtual void OnRestoreLocationSelected(LoggingContext loggingContext, string selectedFolder) { }


    /// <summary>
    /// Called when server status changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentMessage">The current vault server state message</param>
    /// <param name="previousMessage">The previous vault server state message</param>
    public virtual void OnVaultServerStateMessageChanged(LoggingContext loggingContext, string currentMessage, string previousMessage) { }

    /// <summary>
    /// Called when server connectivity changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="connectivityStatus">The current server connectivity status</param>
    public virtual void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext, MessageConnectivityStatus connectivityStatus) { }

    /// <summary>
    /// Called when a job has triggered an event
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="eventInformation">The information associated with the job</param>
    public virtual void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation)
    {
    }

    /// <summary>
    /// Called when the Review backup sees that the LastCompleteBackupTime as changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="dateTime">The new LastCompleteBackupTime to be displayed in the UI.</param>
    public virtual void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext,
        DateTime dateTime)
    {
    }

    /// <summary>
    /// Called when local device state changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentState">The current state of the local device</param>
    /// <param name="previousState">The prevoius stat of the local device</param>
    public virtual void OnLocalDeviceStateChanged(LoggingContext loggingContext, LocalDeviceState currentState, LocalDeviceState previousState) { }

    /// <summary>
    /// Called when DeviceId has changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="sender">Delegate with sender value.</param>
    /// <param name="e">Empty Eventargs, not used.</param>
    public virtual void OnDeviceIdChanged(LoggingContext loggingContext, object sender, EventArgs e) { }

    /// <summary>
    /// called when an activity is start/stopped
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="activityType">the new Activity Type</param>
    public virtual void OnNewActivity(LoggingContext loggingContext, ActivityType activityType) { }

    /// <summary>
    /// Called when context menu definition changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="contextMenuDefinition">Context menu definition</param>
    public virtual void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string contextMenuDefinition) { }

    /// <summary>
    /// Called when a policy setting changes.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>    
    /// <param name="updated">True if the configuration has been updated</param>
    /// <param name="userPolicySettingsList">The User Policy Settings</param>
    /// <param name="userState">Any user defined data passed to the function.</param>
    public virtual void OnProcessPolicySetChange(LoggingContext loggingContext, 
        bool updated, 
        UserPolicySettingList userPolicySettingsList, 
        object userState)
    {
    }
    /// <summary>
    /// Called when restore state changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentState">The current file processing state</param>
    /// <param name="previousState">The previous file processing state</param>
    public virtual void OnRestoreProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, 
        ProcessingState previousState) { }

    /// <summary>
    /// Scanner context changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="scannerContext">Scanner Context</param>
    public virtual void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext) { }


    /// <summary>
    /// Called when scanner state changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentState">The current file processing state</param>
    /// <param name="previousState">The previous file processing state</param>
    public virtual void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, 
        ProcessingState previousState) { }

    /// <summary>Called in case of vault erase processing information changed.</summary>
    /// <param name="loggingContext">The logging context.</param>
    /// <param name="vaultEraseProcessingInformation">The vault erase processing information.</param>
    public virtual void OnVaultEraseProcessingInformationChanged(LoggingContext loggingContext, VaultEraseProcessingInformation vaultEraseProcessingInformation) { }

    /// <summary>
    /// Called when server state changed.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    /// <param name="currentState">The current server state</param>
    /// <param name="previousState">The previous server state</param>
    public virtual void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState currentState, VaultServerState previousState) { }

    /// <summary>
    /// Called when need to display a message in policy forced mode.
    /// </summary>
    /// <param name="loggingContext">Logging context</param>
    public virtual void OnDisplayHybridPolicyMessageChanged(LoggingContext loggingContext) { }
    #endregion

    /// <summary>
    /// Holds the last banner choice computed by UpdatePolicy, which compares against it to decide
    /// whether OnDisplayHybridPolicyMessageChanged fires.
    /// </summary>
    public bool DisplayHybridPolicyMessage { get; set; }

		#region Proxy calls
		/// <summary>
		/// This and the following methods pass their arguments unchanged to the protection service.
		/// Results arrive later through the supplied completion handler together with userState,
		/// and each call needs a non-null _protectionService.
		/// </summary>
		public void GetAtRestEncryptionInitState(LoggingContext context, EmptyMessage input, CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> GetAtRestEncryptionCompletedHandler,
			object userState)
		{
			_protectionService.GetAtRestEncryptionInitState(context, input, GetAtRestEncryptionCompletedHandler, userState);
		}

		/// <summary>
		/// Passes the configuration query and its handler straight to the service.
		/// </summary>
		public void GetUserPolicyConfiguration(LoggingContext context, GetConfigurationInput getConfigurationInput, CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> getConfigurationCompletedhandler, object userState)
		{
			this._protectionService.GetUserPolicyConfiguration(context, getConfigurationInput, getConfigurationCompletedhandler, userState);
		}

		/// <summary>
		/// The reply comes back to the handler as a ProxyContextMessage.
		/// </summary>
		public void UserPolicyGetUserProxy(LoggingContext context, CommandCompletedHandler<NoInputMessage, ProxyContextMessage> getUserProxyCompletedHandler, object userState)
		{
			this._protectionService.UserPolicyGetUserProxy(context, getUserProxyCompletedHandler, userState);
		}


		/// <summary>
		/// Sends the proxy item; the handler receives a SimpleOutputMessage when the service
		/// replies.
		/// </summary>
		public void UserPolicySetUserProxy(LoggingContext context, WebProxyItem userProxy, CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> setUserProxyCompletedHandler, object userState)
		{
			this._protectionService.UserPolicySetUserProxy(context, userProxy, setUserProxyCompletedHandler, userState);
		}

		public void UserPolicyProcessingRuleQuery(LoggingContext context, RuleQueryInput ruleQueryInput, CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> processingRuleQueryCompletedhandler, object userState)
		{
			this._protectionService.UserPolicyProcessingRuleQuery(context, ruleQueryInput, processingRuleQueryCompletedhandler, userState);
		}

		/// <summary>
		/// Asks the service whether it can write to a location; the result comes back through the
		/// handler.
		/// </summary>
		public void VerifyServiceCanWriteToLocation(LoggingContext context, VerifyServiceCanWriteToLocationInput verifyServiceCanWriteToLocationInput, CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> verifyServiceCanWriteToLocationCompletedHandler, object userState)
		{
			_protectionService.VerifyServiceCanWriteToLocation(context, verifyServiceCanWriteToLocationInput, verifyServiceCanWriteToLocationCompletedHandler, userState);
		}

		/// <summary>
		/// Activity lists are fetched by the service and delivered to the handler.
		/// </summary>
		public void GetActivityList(LoggingContext context, ActivityRequestMessage activityRequestMessage, CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> getActivityCompleted, object userState)
		{
			_protectionService.GetActivityList(context, activityRequestMessage, getActivityCompleted, userState);
		}

		public void GetBackupActivityFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> getBackupActivityFileListCompleted, object userState)
		{
			_protectionService.GetBackupActivityFileList(context, fileListQuery, getBackupActivityFileListCompleted, userState);
		}

		public void GetFileIssueList(LoggingContext context, IssueListQuery query, CommandCompletedHandler<IssueListQuery, IssueListMessage> getFileIssueListCompletedHandler, object userState)
		{
			_protectionService.GetFileIssueList(context, query, getFileIssueListCompletedHandler, userState);
		}

		public void GetRestoreJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> getRestoreJobFileListCompleted, object userState)
		{
			_protectionService.GetRestoreJobFileList(context, fileListQuery, getRestoreJobFileListCompleted, userState);
		}

		public void GetVaultEraseJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> getVaultEraseJobFileListCompleted, object userState)
		{
			_protectionService.GetVaultEraseJobFileList(context, fileListQuery, getVaultEraseJobFileListCompleted, userState);
		}

		/// <summary>
		/// Cancel and commit both identify the job by an IdentityMessage and reply with a
		/// SimpleStringMessage.
		/// </summary>
		public void CancelJob(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> cancelJobCompleted, object userState)
		{
			_protectionService.CancelJob(context, jobIdentity, cancelJobCompleted, userState);
		}

		public void CommitJobForProcessing(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> commitJobForProcessingCompleted, object userState)
		{
			_protectionService.CommitJobForProcessing(context, jobIdentity, commitJobForProcessingCompleted, userState);
		}

		/// <summary>
		/// Unlike the other proxy calls this takes no completion handler, so its result is not
		/// reported here.
		/// </summary>
		public void InitializeEncryption(LoggingContext context, GetAtRestEncryptionStateOutput currentState)
		{
			_protectionService.InitializeEncryption(context, currentState);
		}

		/// <summary>
		/// Catalog browsing and the catalog search below both return a CatalogLocationList through
		/// their handlers.
		/// </summary>
		public void LoadCatalogLocationChildren(LoggingContext context, CatalogLocationQuery query, CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> catalogReadCompletedHandler, object userState)
		{
			_protectionService.LoadCatalogLocationChildren(context, query, catalogReadCompletedHandler, userState);
		}

		public void PerformIssueActions(LoggingContext context, FileIssueActionMessage fileIssueActionMessage, CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> performIssueActionsCompletedHandler, object userState)
		{
			_protectionService.PerformIssueActions(context, fileIssueActionMessage, performIssueActionsCompletedHandler, userState);
		}

		/// <summary>
		/// Restore and vault erase submissions share the RestoreOrVaultEraseRequest type and both
		/// reply with a SubmissionResult.
		/// </summary>
		public void SubmitRestoreRequest(LoggingContext context, RestoreOrVaultEraseRequest restoreRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> restoreRequestCompletedHandler, object userState)
		{
			_protectionService.SubmitRestoreRequest(context, restoreRequest, restoreRequestCompletedHandler, userState);
		}

		public void SubmitVaultEraseRequest(LoggingContext context, RestoreOrVaultEraseRequest vaultEraseRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> vaultEraseRequestCompletedHandler, object userState)
		{
			_protectionService.SubmitVaultEraseRequest(context, vaultEraseRequest, vaultEraseRequestCompletedHandler, userState);
		}

		public void SaveUserPolicyConfiguration(LoggingContext context, SaveConfigurationInput saveConfigurationInput, CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> saveConfigurationCompletedhandler, object userState)
		{
			_protectionService.SaveUserPolicyConfiguration(context, saveConfigurationInput, saveConfigurationCompletedhandler, userState);
		}

		/// <summary>
		/// The saved settings list goes to the service, and the handler receives its reply.
		/// </summary>
		public void SaveUserSettings(LoggingContext context, UserPolicySettingList userPolicySettingList, CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> saveUserPolicySettingCompletedHandler, object userState)
		{
			_protectionService.SaveUserSettings(context, userPolicySettingList, saveUserPolicySettingCompletedHandler, userState);
		}

		public void SearchCatalog(LoggingContext context, CatalogSearchQuery query, CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> catalogSearchCompletedhandler, object userState)
		{
			_protectionService.SearchCatalog(context, query, catalogSearchCompletedhandler, userState);
		}
		#endregion
	}
}
