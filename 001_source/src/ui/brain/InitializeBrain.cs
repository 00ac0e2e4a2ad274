/*
 * Drives the desktop client's startup and chooses which screen, if any, comes up. Go reads two
 * command-line flags, starts the client infrastructure, loads client policy settings and gets the
 * protection service. It then asks the service whether the device is provisioned and branches:
 * exit with an error code, run silent or visual activation, run at-rest encryption initialization,
 * or load user settings and show the main form. Several service calls answer through callbacks, so
 * each one is paired with a static ManualResetEvent: reset, send the request, wait with a timeout,
 * and the callback sets it. The static fields are shared across these methods, and the finally
 * block in Go always tears down the service and infrastructure.
 */
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.DeviceActivation;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.Logging;
using Dalvabex.Client.Infrastructure.Policy;
using Dalvabex.Client.Infrastructure.Policy.Helpers;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.ProtectionService;

namespace ui.brain
{
        /// <summary>
        /// The Brain employs the Memento pattern while initializing.
        /// Rather than forward actions directly to the UI (Presentation classes), we'll check the state of things
        /// and decide what View comes up.
        /// </summary>
        public class InitializeBrain
        {
                /// <summary>
                /// This class can be loaded initially from a Windows app executing from main()
                /// or from a console app running in automated mode.
                /// </summary>
                /// <param name="args"></param>
                /// <param name="appContext"></param>
                private static bool performSilentAreInitialization  = false;
                /// <summary>
                /// Set by Go from the command line before anything else runs. Both can be true at
                /// once: the not-provisioned branch tests the silent flag first, and the
                /// provisioned branch hands both to InitializeAtRestEncryption.
                /// </summary>
                private static bool performVisualAreInitialization  = false;

                /// <summary>
                /// Null until Go assigns the result of CheckProtectionServiceIsReady, and it stays
                /// null if the service is not ready. ShutDownCommunicationsAndInfrastructure checks
                /// it for null before disposing it.
                /// </summary>
                private static IProtectionService _protectionService;
                /// <summary>
                /// Assigned in Go before any IPC wait. ProtectionPolicyIsEmpty reads its timeout
                /// from here, so that method depends on Go having run first.
                /// </summary>
                private static ClientPolicySetting _clientPolicySettings;

		/// <summary>
		/// Entry point for both the windowed app and automated runs. Every outcome either calls
		/// appContext.Exit with a code, shows a form through appContext, or just returns. In all
		/// cases the finally block shuts the infrastructure down afterward.
		/// </summary>
		public static void Go(string[] args, BrainApplicationContext appContext)
		{
                        // The true argument is passed straight to LoggingContext. The prefix tags
                        // this run's log entries as startup entries.
                        LoggingContext loggingContext = new LoggingContext(true, "[HybridAppStartup]", "Initializing the Brain");

                        // The match is on the whole argument and ignores case, so
                        // "/InitializeARESilently" sets this flag but "/initializearesilently=1"
                        // does not. A null args array leaves both flags false.
                        performSilentAreInitialization = args != null && args.Any(a => a.ToLowerInvariant() == "/initializearesilently");
                        performVisualAreInitialization = args != null && args.Any(a => a.ToLowerInvariant() == "/initializeare");

                        // Runs before the logging scope and the try block. It catches and logs its
                        // own exceptions, so Go continues even if starting the infrastructure
                        // fails.
                        InitializeClientEnvironment(loggingContext);

                        using (MethodLogging methodLogging = new MethodLogging(loggingContext, "InitializeBrain.Go"))
                        {
                                try
                                {
                                        // The new ClientPolicySetting is the fallback value that
                                        // GetConfiguration is given when no stored setting exists.
                                        _clientPolicySettings = DalvabexConfiguration.GetConfiguration<ClientPolicySetting>("ClientSettings", "ClientPolicySettings", new ClientPolicySetting());
                                        // A null result means the service could not be reached or
                                        // was not ready. The branch below handles that case.
                                        _protectionService = CheckProtectionServiceIsReady.Go(loggingContext, _clientPolicySettings);

                                        // I think we may have been experiencing an exception here, because if the protection service is not
                                        // available, this call would cause a null reference exception.
                                        if (_protectionService == null)
                                        {
                                                // The null service is passed on unchanged. The error
                                                // brain receives it as it is.
                                                appContext.ShowServiceCommunicationErrorForm(loggingContext, _protectionService);
                                                // After the error form, the process exits with -1.
                                                // The return still runs the finally block, and
                                                // shutdown skips the dispose because the service is
                                                // null.
                                                appContext.Exit(loggingContext, -1);
                                                return;
                                        }
                                        
                                        // BrainApplicationContext invokes DiscoverProxy only when
                                        // a delegate has been assigned, so this call does nothing
                                        // when the host provides none.
                                        appContext.DiscoverProxyAndSendToService(loggingContext, _protectionService);

                                        DeviceHasBeenProvisionedOutput deviceHasBeenProvisionedOutput;
                                        // The outcome decides the branch. The out value may be
                                        // null, which the next lines allow for.
                                        HasBeenProvisionedOutcome hasBeenProvisionedOutcome = CheckDeviceProvisioned.Go(loggingContext, _protectionService, out deviceHasBeenProvisionedOutput);
                                        // Stores the provisioning details on the shared service
                                        // object, so the brains created later can read them from
                                        // there.
                                        _protectionService.DeviceHasBeenProvisionedOutput = deviceHasBeenProvisionedOutput;
                                        // A missing output gives a default
                                        // ActivationConfiguration. This lets the Silent and
                                        // StartClientPostActivate checks below run without a null
                                        // check.
                                        ActivationConfiguration activationConfiguration = deviceHasBeenProvisionedOutput == null ? new ActivationConfiguration() : deviceHasBeenProvisionedOutput.ActivationConfiguration;

                                        // When the provisioning state cannot be determined, the
                                        // process logs an error and exits with -1 before any form
                                        // appears.
                                        if (hasBeenProvisionedOutcome == HasBeenProvisionedOutcome.Unknown)
                                        {
                                                methodLogging.Log(LogLevel.Error, "Unable to determine provisioned state.  Exiting program.");
                                                appContext.Exit(loggingContext, -1);
                                                return;
                                        }

                                        // Not provisioned: the device has to be activated before
                                        // anything else can run.
                                        if (hasBeenProvisionedOutcome == HasBeenProvisionedOutcome.NotProvisioned)
                                        {
                                                try
                                                {
                                                        // At-rest encryption initialization needs a
                                                        // provisioned device. Both flags therefore end here
                                                        // with exit code -3, and the silent flag is tested
                                                        // first.
                                                        if (performSilentAreInitialization)
                                                        {
                                                                appContext.Exit(loggingContext, -3);
                                                                return;
                                                        }
                                                        else if (performVisualAreInitialization)
                                                        {
                                                                appContext.Exit(loggingContext, -3);
                                                                return;
                                                        }
                                                        else if (activationConfiguration.Silent == true)
                                                        {

                                                                // We're running in silent mode
                                                                bool isActivated = false;

                                                                ClientPolicySetting clientSettings = DalvabexConfiguration.GetConfiguration<ClientPolicySetting>("ClientSettings", "ClientPolicySettings", new ClientPolicySetting());

                                                                // Checks again once before starting the monitor. If
                                                                // activation has already completed by now, the
                                                                // monitor is skipped entirely.
                                                                isActivated = CheckDeviceProvisioned.Go(loggingContext, _protectionService, out deviceHasBeenProvisionedOutput) == HasBeenProvisionedOutcome.Provisioned;

                                                                if (!isActivated)
                                                                {
                                                                        // Needs to be wrapped in a monitor
                                                                        DeviceProvisionedMonitor deviceProvisionedMonitor = new DeviceProvisionedMonitor(
                                                                                5000,
                                                                                /* NotProvisioned */ () =>
                                                                                {
                                                                                        // Called by the monitor when it settles on
                                                                                        // NotProvisioned. It shows the activation form with
                                                                                        // isSilent set to true.
                                                                                        appContext.ShowActivationForm(loggingContext, _protectionService, activationConfiguration, true);
                                                                                },
                                                                                /* Provisioned */ () => { appContext.Exit(loggingContext, 0); },
                                                                                /* Poll */ () => { DeviceHasBeenProvisionedOutput pollOutput; return CheckDeviceProvisioned.Go(loggingContext, _protectionService, out pollOutput); }
                                                                                );
                                                                        // The Outcome property is read right after this
                                                                        // call. The code therefore relies on Go having
                                                                        // finished and set Outcome when it returns.
                                                                        deviceProvisionedMonitor.Go();
                                                                        if (deviceProvisionedMonitor.Outcome == HasBeenProvisionedOutcome.NotProvisioned)
                                                                        {
                                                                                // Returning here calls no Exit at all. The finally
                                                                                // block still runs the shutdown after the activation
                                                                                // form callback has run.
                                                                                return;     // necessary - allows pop to the visual activation screen without issue.
                                                                        }
                                                                        else
                                                                        {
                                                                                // Any outcome other than Provisioned, such as
                                                                                // Unknown, counts as not activated.
                                                                                isActivated = deviceProvisionedMonitor.Outcome == HasBeenProvisionedOutcome.Provisioned;
                                                                        }
                                                                }

                                                                // When the client need not start after activation,
                                                                // the process exits: 0 if the device is now
                                                                // activated, -2 if it is not. Example: the monitor
                                                                // ends as Unknown, so isActivated is false and the
                                                                // exit code is -2.
                                                                if (!activationConfiguration.StartClientPostActivate)
                                                                {
                                                                        // No reason to kick the user back into our app if the silent activation succeeded.
                                                                        // We do want to exit slowly to allow enough time for the client to finish the activation transaction.
                                                                        int exitCode = 0;
                                                                        if (!isActivated)
                                                                        {
                                                                                exitCode = -2; // this will go to the activation form
                                                                        }
                                                                        // The same Exit call covers both results, so the
                                                                        // exit code alone tells the caller whether silent
                                                                        // activation worked.
                                                                        appContext.Exit(loggingContext, exitCode);
                                                                        return;
                                                                }
                                                                else if (!isActivated)
                                                                {
                                                                        // The client was meant to start, but activation did
                                                                        // not complete. If activation did complete, control
                                                                        // leaves the whole if chain without showing the main
                                                                        // form, and Go ends through the finally block.
                                                                        appContext.Exit(loggingContext, -2); // this will go to the activation form
                                                                        return;
                                                                }
                                                        }
                                                        else
                                                        {
                                                                // Visual activation: the form is shown with isSilent
                                                                // set to false. If StartClientPostActivate is true,
                                                                // control then falls out of this branch with no Exit
                                                                // and no main form.
                                                                appContext.ShowActivationForm(loggingContext, _protectionService, activationConfiguration, false);

                                                                if (!activationConfiguration.StartClientPostActivate)
                                                                {
                                                                        // Close the client immediately if it was brought up exclusively to activate the device.
                                                                        appContext.Exit(loggingContext, 0);
                                                                        // Exit code 0 here depends only on the form having
                                                                        // been shown, not on whether activation succeeded.
                                                                        return;
                                                                }
                                                        }
                                                }
                                                catch (Exception /*exc*/)
                                                {
                                                        // Normally, the main window would be THE window which would kick off the client, so any Exception,
                                                        // from a failed activation to something else, should be OK.  BUT here, we'll be ACTIVATING within the thread
                                                        // of the UI exe, IF the client is behind the UI.
                                                        appContext.Exit(loggingContext, -2);
                                                        // Any exception raised during activation in this
                                                        // branch becomes exit code -2. It is not logged,
                                                        // unlike the exceptions caught by the outer catch.
                                                        return;
                                                }
                                        }
                                        else if (hasBeenProvisionedOutcome == HasBeenProvisionedOutcome.Provisioned)
                                        {

                                                activationConfiguration = deviceHasBeenProvisionedOutput == null ? new ActivationConfiguration() : deviceHasBeenProvisionedOutput.ActivationConfiguration;

                                                // With either flag set on a provisioned device, the
                                                // process runs at-rest encryption initialization in
                                                // place of the UI.
                                                if (performVisualAreInitialization || performSilentAreInitialization)
                                                {
                                                        // The integer returned by InitializeAtRestEncryption
                                                        // becomes the process exit code unchanged.
                                                        int exitCode = InitializeAtRestEncryption.Go(loggingContext, _protectionService, _clientPolicySettings, performVisualAreInitialization, performSilentAreInitialization);
                                                        appContext.Exit(loggingContext, exitCode);
                                                        return;
                                                }
                                                else
                                                {
                                                        // Blocks until the user policy settings have been
                                                        // refreshed, or the IPC timeout passes, before the
                                                        // main form is built.
                                                        GetUserSettings(loggingContext);
                                                        // ShowMainForm disposes its MainBrain as soon as
                                                        // ShowForm returns.
                                                        appContext.ShowMainForm(loggingContext, _protectionService);
                                                }
                                        }
                                }
                                catch (Exception e)
                                {
                                        // Unexpected failures are logged as Critical and not
                                        // rethrown. No Exit call is made on this path.
                                        methodLogging.LogException(LogLevel.Critical, e);
                                }
                                finally
                                {
                                        // Runs on every return above, including those that already
                                        // called Exit. The service and infrastructure are always
                                        // released here.
                                        ShutDownCommunicationsAndInfrastructure(loggingContext);
                                }
                        }
                }

                /// <summary>
                /// Signalled by RefreshUserPolicySettingList, and waited on by GetUserSettings.
                /// </summary>
                private static ManualResetEvent _getUserSettingsCallCompleted = new ManualResetEvent(false);

                /// <summary>
                /// Returns true only if the policy callback finishes within the timeout and found
                /// no enabled file rule. A timeout or an exception returns false. A callback that
                /// fails without deciding leaves _protectionSetEmpty at its previous value, which
                /// is initially false.
                /// </summary>
                private static bool ProtectionPolicyIsEmpty(LoggingContext loggingContext, IProtectionService protectionService)
                {
                        using (MethodLogging methodLogging = new MethodLogging(loggingContext, "InitializeBrain.ProtectionPolicyIsEmpty"))
                        {
                                try
                                {
                                        // The reset must happen before the request is sent.
                                        // Otherwise a Set left over from an earlier call would
                                        // satisfy the wait at once.
                                        _getPersonalPolicyCallCompleted.Reset();
                                        // Asks the service for the "Policy"/"PersonalBackup"
                                        // configuration. The answer arrives in
                                        // GetPersonalPolicyCompleted, and no user state is passed.
                                        protectionService.GetUserPolicyConfiguration(loggingContext, new GetConfigurationInput("Policy", "PersonalBackup"), new CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput>(GetPersonalPolicyCompleted), null);

                                        // The timeout in seconds is converted to milliseconds; for
                                        // example, 30 seconds gives a wait of 30000 ms. If Go has
                                        // not set _clientPolicySettings, this line throws and the
                                        // catch below returns false.
                                        if (_getPersonalPolicyCallCompleted.WaitOne(_clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000))
                                        {
                                                // Reads the value that GetPersonalPolicyCompleted
                                                // wrote before it set the event.
                                                return _protectionSetEmpty;
                                        }
                                        else
                                        {
                                                methodLogging.Log(LogLevel.Warning, "Outcome from call to GetConfiguration has timed out.");
                                        }
                                }
                                catch (Exception exc)
                                {
                                        methodLogging.LogException(LogLevel.Warning, "Exception trying to determine the state of the protection policy", exc);
                                }

                                // Reached after a timeout or an exception, so neither case reports
                                // the policy as empty.
                                return false;
                        }
                }

                /// <summary>
                /// Completion callback for ProtectionPolicyIsEmpty. Every exit path, including the
                /// catch, sets _getPersonalPolicyCallCompleted, so the waiting thread never has to
                /// sit out the full timeout.
                /// </summary>
                private static void GetPersonalPolicyCompleted(MessageResponse messageResponse, GetConfigurationInput input, GetConfigurationOutput output, object userState)
                {
                        LoggingContext loggingContext = new LoggingContext(true, "[HybridAppStartup]", "Get Personal Policy Completed");

                        using (MethodLogging methodLogging = new MethodLogging(loggingContext, "InitializeBrain.GetPersonalPolicyCompleted"))
                        {
                                try
                                {
                                        // A failed message sets the event without touching
                                        // _protectionSetEmpty, so the waiter gets whatever value
                                        // was there before.
                                        if (messageResponse.MessageOutcome != MessageOutcome.Success)
                                        {
                                                string detail = string.Format("MessageOutcome = {0}; MessageInformation = {1}", messageResponse.MessageOutcome, messageResponse.Information);
                                                methodLogging.Log(LogLevel.Error, "Failed to get successful response from GetConfiguration call.", detail);
                                                _getPersonalPolicyCallCompleted.Set();
                                                return;
                                        }

                                        BackupPolicy backupPolicy = null;

                                        // On success the configuration string is deserialized as
                                        // XML into a BackupPolicy. If the result is not a
                                        // BackupPolicy, the as cast yields null, which the code
                                        // below treats as empty.
                                        if (output.Status == GetConfigurationStatus.Success)
                                        {
                                                XmlSerializer xmlSerializer = new XmlSerializer(typeof(BackupPolicy));
                                                using (StringReader stringReader = new StringReader(output.Configuration))
                                                {
                                                        backupPolicy = xmlSerializer.Deserialize(stringReader) as BackupPolicy;
                                                }
                                        }
                                        else
                                        {
                                                // A missing configuration becomes a new
                                                // BackupPolicy. That policy yields no enabled rules,
                                                // so the result comes out as empty.
                                                if (output.Status == GetConfigurationStatus.ConfigurationNotFound)
                                                {
                                                        // We don't need an actual configuration.  If its not found, that's OK because we just want to be able to check
                                                        // for un-enabled rules (due to cardinality).  Its just easier to set the backup policy to a new one in this case
                                                        // and have the rest of the logic work quite nicely.
                                                        backupPolicy = new BackupPolicy();
                                                }
                                                else
                                                {
                                                        // Any other status is logged and ends the callback,
                                                        // again leaving _protectionSetEmpty unchanged.
                                                        string detail = string.Format("Unable to get current rule set. Status = {0}", output.Status);
                                                        methodLogging.Log(LogLevel.Error, "Failure to get configuration information.", detail);
                                                        _getPersonalPolicyCallCompleted.Set();
                                                        return;
                                                }
                                        }

                                        if (backupPolicy != null)
                                        {
                                                // Builds the rule set from the policy's well-known
                                                // categories so that rule-enabled flags can be
                                                // checked below.
                                                FileCategories fileCategories = new FileCategories(backupPolicy.WellKnownCategories, true);
                                                ProtectionRules rules = new ProtectionRules(loggingContext, backupPolicy, fileCategories);

                                                // Starts as true, and any enabled file specification
                                                // turns it false. Example: one location rule has no
                                                // file specifications, and a second has one disabled
                                                // and one enabled specification; the result is
                                                // false.
                                                _protectionSetEmpty = true;
                                                if (rules.LocationRuleSpecifications.Count > 0)
                                                {
                                                        foreach (RuleSpecification ruleSpecification in rules.LocationRuleSpecifications)
                                                        {
                                                                if (ruleSpecification.FileSpecifications.Count > 0)
                                                                {
                                                                        foreach (FileSpecification fileSpecification in ruleSpecification.FileSpecifications)
                                                                        {
                                                                                if (fileSpecification.RuleEnabled)
                                                                                {
                                                                                        _protectionSetEmpty = false;
                                                                                }
                                                                        }
                                                                }
                                                        }
                                                }
                                        }
                                        else
                                        {
                                                // A null policy, from a failed cast, counts as an
                                                // empty protection set.
                                                _protectionSetEmpty = true;
                                        }

                                        // The event is set only after _protectionSetEmpty has been
                                        // written, so the reader in ProtectionPolicyIsEmpty sees
                                        // the final value.
                                        _getPersonalPolicyCallCompleted.Set();
                                }
                                catch (Exception exception)
                                {
                                         // The event is set here too, so an exception ends the
                                         // wait early and the stored value stays as it was.
                                         methodLogging.LogException(LogLevel.Error, "Exception while trying to get policy configuration", exception);
                                         _getPersonalPolicyCallCompleted.Set();
                                }
                        }
                }

		/// <summary>
		/// Holds the dynamic configuration object whose ConfigurationModified event
		/// InitializeClientEnvironment subscribes to.
		/// </summary>
		private static Dalvabex.Common.Infrastructure.Configuration<MethodContextLogLimitingConfiguration> _methodContextLogLimitingConfiguration;

		/// <summary>
		/// Refreshes the user policy settings and blocks until the callback fires or the timeout
		/// passes. It reads ClientPolicySetting again instead of using _clientPolicySettings.
		/// </summary>
		private static void GetUserSettings(LoggingContext loggingContext)
		{
			using (MethodLogging methodLogging = new MethodLogging(loggingContext, "InitializeBrain.GetUserSettings"))
			{
				try
				{
					ClientPolicySetting clientPolicySetting = DalvabexConfiguration.GetConfiguration<ClientPolicySetting>("ClientSettings", "ClientPolicySettings", new ClientPolicySetting());

					// The reset comes before the refresh request so that an earlier Set cannot end
					// the wait.
					_getUserSettingsCallCompleted.Reset();

					// The wait happens only when RefreshInstance returns true. A false result
					// continues at once without waiting.
					if (UserPolicySettings.RefreshInstance(loggingContext, new RefreshUserPolicySettingListHandler(RefreshUserPolicySettingList), null))
					{
						// The WaitOne result is ignored. After a timeout the main form is still
						// shown, and the timeout is not logged.
						_getUserSettingsCallCompleted.WaitOne(clientPolicySetting.ClientTimeoutWaitForIpcSeconds * 1000);
					}
				}
				catch (Exception exception)
				{
					methodLogging.LogException(LogLevel.Error, exception);
				}
			}
		}

                /// <summary>
                /// Ignores the updated flag and the list, and only releases the thread waiting in
                /// GetUserSettings.
                /// </summary>
                private static void RefreshUserPolicySettingList(bool updated, UserPolicySettingList userPolicySettingsList, object userState)
                {
                        _getUserSettingsCallCompleted.Set();
                }

                /// <summary>
                /// Steps run in order: start the infrastructure, make sure the SQLite library is
                /// available, set the inventories folder, apply method-context log limiting, and
                /// permit SQLite logging. An exception stops the remaining steps and is only
                /// logged, so Go still continues.
                /// </summary>
                private static void InitializeClientEnvironment(LoggingContext loggingContext)
                {
                        using (MethodLogging methodLogging = new MethodLogging(loggingContext, "InitializeBrain.InitialiseClientEnvironment"))
                        {
                                try
                                {
					DalvabexApplication.StartInfrastructure();

                                        // This call uses the default logging context, not the one
                                        // passed in.
                                        SqliteHelper.EnsureThatSqliteDllIsAvailable(LoggingContext.DefaultContext);

					// Every BaseInventory is pointed at the client's databases folder.
					BaseInventory.InventoriesLocationPath = DalvabexClient.Folders.DatabasesFolder;

					// Loads a configuration that can change at run time. A new
					// MethodContextLogLimitingConfiguration is the fallback when no stored value
					// exists.
					_methodContextLogLimitingConfiguration = DalvabexConfiguration.GetDynamicConfiguration<MethodContextLogLimitingConfiguration>("Logging", "MethodContextLogLimiting", new MethodContextLogLimitingConfiguration());
					// The subscription makes later changes to the configuration take effect
					// through ConfigurationModifiedHandler without a restart.
					_methodContextLogLimitingConfiguration.ConfigurationModified += new ConfigurationModifiedEventHandler<MethodContextLogLimitingConfiguration>(ConfigurationModifiedHandler);
					// The current value is applied at once. The handler covers only later changes.
					ConfigureMethodContextLogLimiting(_methodContextLogLimitingConfiguration.Value);

					// Qt480-2673: Default to write to SQLite since we are building it into the base
					// We still need to determine whether or not its enabled or not through the registry.
					// That code will kick in if we don't set it to true explicitly in code here (e.g. we are no longer
					// defaulting it to false).
					SqliteLogProvider.PermitSqliteLogging(true);
                                }
                                catch (Exception exc)
                                {
                                        // Logged as Error, not rethrown, so startup continues with
                                        // whatever steps finished before the failure.
                                        methodLogging.LogException(LogLevel.Error, exc);
                                }
                        }
                }

                /// <summary>
                /// The two steps sit in separate try blocks, so a failure disposing the service
                /// does not prevent the infrastructure shutdown. All errors are swallowed.
                /// </summary>
                public static void ShutDownCommunicationsAndInfrastructure(LoggingContext loggingContext)
                {
                        try
                        {
                                if (_protectionService != null)
                                {
                                        // The service's dispose is given 2000 ms to finish.
                                        int waitForExitMiliseconds = 2000;
                                        _protectionService.Dispose(loggingContext, waitForExitMiliseconds);
                                }
                        }
                        catch
                        {
                                // nothing to do - this code is in cleanup
                        }

                        try
                        {

                                // The infrastructure shutdown runs whether or not the dispose step
                                // succeeded.
                                DalvabexApplication.ShutdownInfrastructure();
                        }
                        catch
                        {
                                // nothing to do - this code is in cleanup
                        }
                }

                /// <summary>
                /// Handler for unhandled thread exceptions. It builds its own logging context
                /// because it may run before or outside Go. Everything is wrapped in try so the
                /// handler never throws.
                /// </summary>
                public static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
                {
                        try
                        {
                                // We really need a context here, specific to this process, but since that would be an abstract static... yeah.
                                LoggingContext loggingContext = new LoggingContext(true, "[HybridAppBroken]", "Thread Exception Handler");
                                using (MethodLogging methodLogging = new MethodLogging(loggingContext, "InitializeBrain.ThreadExceptionHandler"))
                                {
                                        // A null exception object is still logged at Critical
                                        // level, with a separate message.
                                        if (e.Exception != null)
                                        {
                                                methodLogging.LogException(LogLevel.Critical, "Caught a threading unhandled exception", e.Exception);
                                        }
                                        else
                                        {
                                                methodLogging.Log(LogLevel.Critical, "Caught a threading unhandled exception - exception object was null");
                                        }
                                }
                        }
                        catch (Exception)
                        {
                                // Can we do anything with this?  its probably pointless to log another exception here.
                        }
                }

                /// <summary>
                /// Handler for unhandled exceptions. It logs through the default logging context
                /// and records whether the runtime is terminating.
                /// </summary>
                public static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
                {
                        try
                        {
                                // We really need a context here, specific to this process, but since that would be an abstract static... yeah.
                                LoggingContext loggingContext = new LoggingContext(true, "[HybridAppBroken]", "Unhandled Exception Handler");
                                using (MethodLogging methodLogging = new MethodLogging(LoggingContext.DefaultContext, "InitializeBrain.UnhandledExceptionHandler"))
                                {
                                        // ExceptionObject is typed as object and may not be an
                                        // Exception. Only a real Exception is logged with its
                                        // details.
                                        if (e.ExceptionObject is Exception)
                                        {
                                                methodLogging.LogException(LogLevel.Critical, "Caught an unhandled exception", "Terminating=" + e.IsTerminating.ToString(), (Exception)e.ExceptionObject);
                                        }
                                        else
                                        {
                                                methodLogging.Log(LogLevel.Critical, "Caught a non-terminating unhandled exception - no exception passed", "Terminating=" + e.IsTerminating.ToString());
                                        }
                                }
                        }
                        catch (Exception)
                        {
                                // Can we do anything with this?  its probably pointless to log another exception here.
                        }
                }

                /// <summary>
                /// Applies a changed log-limiting configuration. Exceptions are swallowed because a
                /// failure here must not affect the code that raised the event.
                /// </summary>
                private static void ConfigurationModifiedHandler(object sender, ConfigurationModificationEventArgs<MethodContextLogLimitingConfiguration> args)
                {
                        try
                        {
                                ConfigureMethodContextLogLimiting(args.NewValue);
                        }
                        catch
                        {
                                // brain dead, not useful to throw an error, its not an error, the data is there for the plugging, but it still will do
                                // some basic governing on method context logging.  We just probably need to address something there--deep in plugin code.
                        }
                }

                /// <summary>
                /// Turns the method-context log governor on or off from the configuration. Its own
                /// catch keeps startup and the change handler from failing.
                /// </summary>
                private static void ConfigureMethodContextLogLimiting(MethodContextLogLimitingConfiguration mcllc)
                {
                        try
                        {
                                // A null configuration or Enabled set to false clears the
                                // governor.
                                if (mcllc == null || mcllc.Enabled == false)
                                {
                                        LoggingManager.ClearMethodContextGovenor();
                                }
                                else
                                {
                                        // The four configuration values are passed straight
                                        // through to LoggingManager in this order.
                                        LoggingManager.SetMethodContextGovenor(mcllc.NumberOfMethodContextsToTrack,
                                                mcllc.LogCountAllowedInAContextBeforeLimited,
                                                mcllc.SecondsConsideredInDeterminingLogCountForLimiting,
                                                mcllc.SecondsUntilNextLogAllowed);
                                }
                        }
                        catch
                        {
                                // done in brain dead mode to make sure this code works.
                        }
                }

                /// <summary>
                /// Written by GetPersonalPolicyCompleted and read by ProtectionPolicyIsEmpty after
                /// the event is signalled. It starts as false.
                /// </summary>
                private static bool _protectionSetEmpty = false;
                /// <summary>
                /// Pairs GetPersonalPolicyCompleted with ProtectionPolicyIsEmpty: reset before the
                /// request, set by the callback on every path.
                /// </summary>
                private static ManualResetEvent _getPersonalPolicyCallCompleted = new ManualResetEvent(false);
        }
}
