/*
 * Drives the client's start-up through InitializeBrain.Go with the service state supplied as a
 * JSON file, and checks which brain is shown and which exit code is reported. The constructor
 * creates a temporary home directory. Start then writes the state, wires a BrainApplicationContext
 * whose delegates record into fields, and runs Go. Each shown brain gets a Puppet that records
 * what is sent to the page, and tests wait on those messages. Environment variables are
 * process-wide, so the shared xUnit collection keeps these tests from running in parallel, and
 * Dispose clears the variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvabex.Common.Infrastructure;
using ui.brain;
using ui.brain.Brains;
using ui.brain.Messages;
using Xunit;

namespace Client.Tests
{
    /// <summary>Start-up paths (jobs A1-A4) through InitializeBrain.Go over the protection service stand-in.</summary>
    [Collection("Protection service")]
    public class StartUpTests : IDisposable
    {
        /// <summary>
        /// A GUID in N format makes the path unique, and xUnit builds a new instance for each test,
        /// so each test gets its own home directory.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "zentevan-startup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every brain passed to ShowForm, so Assert.Single requires exactly one window and
        /// Assert.Empty requires none.
        /// </summary>
        private readonly List<IBrain> _shown = new List<IBrain>();
        private readonly Puppet _puppet = new Puppet();
        /// <summary>
        /// Stays null unless the Exit delegate ran, so Assert.Null means start-up never asked to
        /// exit.
        /// </summary>
        private int? _exitCode;

        public StartUpTests()
        {
            // Writes Shared/Settings.json with ClientTimeoutWaitForIpcSeconds set to 2, then
            // points ZENTEVAN_HOME at the directory.
            Directory.CreateDirectory(Path.Combine(_directory, "Shared"));
            File.WriteAllText(Path.Combine(_directory, "Shared", "Settings.json"), "{ 'ClientSettings': { 'ClientPolicySettings': { 'ClientTimeoutWaitForIpcSeconds': 2 } } }");
            Environment.SetEnvironmentVariable("ZENTEVAN_HOME", _directory);
        }

        public void Dispose()
        {
            // Both variables are cleared before the folder is deleted, so a later test in the
            // collection sees no path into a removed folder.
            Environment.SetEnvironmentVariable("ZENTEVAN_SERVICE_STATE", null);
            Environment.SetEnvironmentVariable("ZENTEVAN_HOME", null);
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// onShow may be null, and args reach Go as its command-line arguments.
        /// </summary>
        private void Start(string state, Action<BrainBase> onShow, params string[] args)
        {
            string stateFile = Path.Combine(_directory, "state.json");
            File.WriteAllText(stateFile, state);
            Environment.SetEnvironmentVariable("ZENTEVAN_SERVICE_STATE", stateFile);
            // Exit stores the code instead of ending the process, and DiscoverProxy reports a null
            // proxy to the service straight away.
            BrainApplicationContext context = new BrainApplicationContext
            {
                ShowForm = (loggingContext, brain, size, minSize) =>
                {
                    // The puppet is attached before onShow runs, so anything the brain sends from
                    // inside the callback is recorded; the cast throws InvalidCastException if the
                    // brain is not a BrainBase.
                    _shown.Add(brain);
                    brain.BrainPuppet = _puppet;
                    onShow?.Invoke((BrainBase)brain);
                },
                Exit = (loggingContext, code) => _exitCode = code,
                DiscoverProxy = (loggingContext, protectionService) => protectionService.SendDiscoveredProxyToService(null)
            };
            InitializeBrain.Go(args, context);
        }

        /// <summary>
        /// Spliced into the activation tests' state: one activation server and one known code,
        /// GOOD-CODE, so any other code is unknown.
        /// </summary>
        private const string Activation = "'activation': { 'servers': ['https://activate.example.test'], 'codes': { 'GOOD-CODE': { 'deviceStatus': 'DEVNEW' } } }";

        [Fact]
        public void ProvisionedDeviceOpensTheMainWindow()
        {
            // The callback marks the page ready and then blocks until SET_PROXY_SETTINGS arrives,
            // so the proxy assertion below has a message to read.
            Start("{ 'device': { 'provisioned': true, 'state': 'ADSActivated' }, 'proxy': [ { 'type': 'Manual', 'server': 'http://proxy.example.test:8080' } ] }",
                brain => { brain.SetUiReady(); _puppet.WaitFor(MessageType.SET_PROXY_SETTINGS); });

            Assert.IsType<MainBrain>(Assert.Single(_shown));
            Assert.Null(_exitCode);
            // UPDATE_CONFIG must reach the page before any other message.
            Assert.Equal(MessageType.UPDATE_CONFIG, _puppet.Messages.First().MessageType);
            Assert.Contains("http://proxy.example.test:8080", _puppet.Payload(MessageType.SET_PROXY_SETTINGS));
        }

        [Fact]
        public void OfflineServiceShowsTheServiceErrorAndExitsWithMinusOne()
        {
            Start("{ 'online': false, 'device': { 'provisioned': true } }", null);

            Assert.IsType<ServiceCommunicationErrorBrain>(Assert.Single(_shown));
            Assert.Equal(-1, _exitCode);
        }

        [Fact]
        public void UnprovisionedDeviceIsActivatedWithAKnownCodeOnly()
        {
            // With StartClientPostActivate false, a successful activation is expected to end in
            // exit code 0 rather than a main window.
            Start("{ 'device': { 'provisioned': false, 'activationConfiguration': { 'StartClientPostActivate': false } }, " + Activation + " }", brain =>
            {
                // The wrong code must be refused first; the two results use different message
                // types, so each WaitFor takes the first message of its own type.
                brain.SendActivationInfo("{ 'url': 'activate.example.test', 'code': 'WRONG-CODE' }");
                Assert.Contains("Activation_GetActivationInfo_AuthenticationError", _puppet.WaitFor(MessageType.SET_ACTIVATION_INFO_RESULT));
                brain.SendActivationInfo("{ 'url': 'activate.example.test', 'code': 'GOOD-CODE' }");
                Assert.Contains("Success", _puppet.WaitFor(MessageType.SET_ACTIVATE_RESULT));
            });

            Assert.IsType<ActivationBrain>(Assert.Single(_shown));
            Assert.Equal(0, _exitCode);
        }

        /// <summary>
        /// Both rows send an empty url with a wrong code: with no ActivationUrl configured the page
        /// gets a no-connection error, and with ActivationUrl and CompanyId it gets an
        /// authentication error.
        /// </summary>
        [Theory]
        [InlineData("", "Activation_GetActiveInfoError_NoConnection")]
        [InlineData("'ActivationUrl': 'activate.example.test', 'CompanyId': '3f2504e0-4f89-11d3-9a0c-0305e82c3301', ", "Activation_GetActivationInfo_AuthenticationError")]
        public void ActivationErrorReachesThePageWhenNoAddressIsGiven(string activationConfiguration, string error)
        {
            string result = null;
            // A non-empty row ends in ", " so it slots in ahead of StartClientPostActivate and
            // keeps the JSON valid.
            Start("{ 'device': { 'provisioned': false, 'activationConfiguration': { " + activationConfiguration + "'StartClientPostActivate': false } }, " + Activation + " }", brain =>
            {
                brain.SendActivationInfo("{ 'url': '', 'code': 'WRONG-CODE' }");
                // Asserted after Start returns; if nothing arrives within ten seconds WaitFor
                // yields an empty string and the Contains check fails.
                result = _puppet.WaitFor(MessageType.SET_ACTIVATION_INFO_RESULT);
            });

            Assert.Contains(error, result);
        }

        [Fact]
        public void InitializeAreExitsWithTheServicesEncryptionOutcome()
        {
            // The /initializeare argument takes a path that opens no window; afterInitialize gives
            // the encryption state reported once initialization has run.
            Start("{ 'device': { 'provisioned': true }, 'atRestEncryption': { 'initState': 'NeedsInit', 'failureReason': 'None', " +
                "'afterInitialize': { 'initState': 'CompletedPreviously', 'failureReason': 'AtRestEncryptionSucceeded' } } }", null, "/initializeare");

            Assert.Empty(_shown);
            Assert.Equal(0, _exitCode);
        }

        /// <summary>Plays the window: records what the brain sends to the page.</summary>
        private class Puppet : IBrainPuppet
        {
            /// <summary>
            /// Locked on itself because the brain may add messages from another thread while the
            /// test reads them.
            /// </summary>
            private readonly List<BaseBrainUIMessage> _messages = new List<BaseBrainUIMessage>();
            /// <summary>
            /// Counts, per message type, how many messages WaitFor has already returned.
            /// </summary>
            private readonly Dictionary<MessageType, int> _returned = new Dictionary<MessageType, int>();

            public List<BaseBrainUIMessage> Messages
            {
                // Returns a copy taken under the lock, so callers can enumerate it while new
                // messages arrive.
                get { lock (_messages) { return _messages.ToList(); } }
            }

            public string Payload(MessageType type)
            {
                // Last throws InvalidOperationException when no message of the type exists.
                return Payload(Messages.Last(m => m.MessageType == type));
            }

            private static string Payload(BaseBrainUIMessage message)
            {
                string payload = null;
                // SendPayload hands the payload to a callback, which stores it in the local so it
                // can be returned.
                message.SendPayload(p => payload = p);
                return payload;
            }

            /// <summary>Waits for the next message of a type that no earlier wait returned and returns its payload.</summary>
            public string WaitFor(MessageType type)
            {
                int returned;
                _returned.TryGetValue(type, out returned);
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                // Polls every 20 ms for up to 10 seconds until more messages of the type exist
                // than were returned; for example, after one SET_ACTIVATION_INFO_RESULT was handed
                // out, returned is 1 and the loop waits for a second.
                while (Messages.Count(m => m.MessageType == type) == returned && DateTime.UtcNow < end)
                {
                    Thread.Sleep(20);
                }
                BaseBrainUIMessage message = Messages.Where(m => m.MessageType == type).Skip(returned).FirstOrDefault();
                if (message == null)
                {
                    // On timeout the counter is not advanced, so a later wait still looks for the
                    // same message.
                    return string.Empty;
                }
                _returned[type] = returned + 1;
                return Payload(message);
            }

            /// <summary>
            /// InvokeFrontEndAction is the only member that records anything; the rest do nothing
            /// or return fixed values.
            /// </summary>
            public bool RequireCloseConfirmation { get { return true; } }
            public void InvokeFrontEndAction(LoggingContext loggingContext, BaseBrainUIMessage message) { lock (_messages) { _messages.Add(message); } }
            public void CopyToClipboard(LoggingContext loggingContext, string text) { }
            public void OpenSupport(LoggingContext loggingContext, string url) { }
            public void DontRequireCloseConfirmation(LoggingContext loggingContext) { }
            public void OpenFdaPreferences(LoggingContext loggingContext) { }
            public string GetApplicationMainBundleId(LoggingContext loggingContext) { return "test"; }
            public void OpenFinderForFdaDrag(LoggingContext loggingContext) { }
            public void CloseApp(LoggingContext loggingContext) { }
            public void OpenRestoreFolderBrowser(LoggingContext loggingContext, HandleRestoreFolderSelectedDelegate callback) { }
            public void OpenProtectFolderBrowser(LoggingContext loggingContext, HandleProtectFolderSelectedDelegate callback, object categoryNameString, object categoryExtensionsString, object isInclusionRule) { }
            public void RestartApplication(LoggingContext loggingContext) { }
            public void UpdateClient(LoggingContext loggingContext) { }
            public void VisitWebsiteLink(LoggingContext loggingContext) { }
            public void ViewLicenseTermsOfServices(LoggingContext loggingContext) { }
        }
    }
}
