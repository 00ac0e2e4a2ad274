/*
 * Builds the client's main window in-process for tests. It first makes a temporary home with a
 * shared settings file and the licence text, and writes a service state file copied from the build
 * output and changed by the test. It then builds the real service wrapper, user policy settings,
 * provisioning check and MainBrain in that order, with a recording Page set as the brain's puppet.
 * Page keeps every dispatched payload and window call under locks, and tests poll it with WaitFor.
 * Dispose clears the environment variables and the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;
using ui.brain.ProtectionService;

namespace Client.Tests
{
    /// <summary>
    /// The main window as InitializeBrain opens it, over the protection service stand-in (its default state, changed
    /// by the test): the real ProtectionServiceWrapper, MainBrain, and a page that records what it is handed.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        /// <summary>
        /// Each window gets its own folder, so tests that build separate windows don't share state
        /// files.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "zentevan-main-" + Guid.NewGuid().ToString("N"));
        private readonly IProtectionService _service;

        /// <summary>
        /// changeState edits the parsed default state before it is written, for example by removing
        /// a policy or adding a running restore.
        /// </summary>
        public MainWindow(Action<JObject> changeState = null)
        {
            string shared = Path.Combine(_directory, "Shared");
            Directory.CreateDirectory(shared);
            File.WriteAllText(Path.Combine(shared, "Settings.json"), "{ 'ClientSettings': { 'ClientPolicySettings': { 'ClientTimeoutWaitForIpcSeconds': 2 } } }");
            // What the installer puts in the shared folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "End User License Agreement.rtf"), Path.Combine(shared, "End User License Agreement.rtf"));
            JObject state = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProtectionService", "ProtectionServiceState.json")));
            changeState?.Invoke(state);
            File.WriteAllText(Path.Combine(_directory, "state.json"), state.ToString());
            // These variables are process-wide and are set before the wrapper and brain are built
            // below. Dispose clears them, and two windows open at once would overwrite each
            // other's values.
            Environment.SetEnvironmentVariable("ZENTEVAN_HOME", _directory);
            Environment.SetEnvironmentVariable("ZENTEVAN_SERVICE_STATE", Path.Combine(_directory, "state.json"));

            LoggingContext loggingContext = new LoggingContext(true, "[Tests]", "MainWindow");
            _service = new ProtectionServiceWrapper(loggingContext);
            // Waits at most five seconds for the service to come online. The result is not
            // checked, so construction goes on even if the service stays offline.
            _service.ServerOnlineEvent.WaitOne(5000);
            UserPolicySettings.InitialiseUserPolicySettingsInstance(loggingContext, _service);
            DeviceHasBeenProvisionedOutput provisioned;
            // The provisioning result is stored on the service before MainBrain is given that
            // service.
            CheckDeviceProvisioned.Go(loggingContext, _service, out provisioned);
            _service.DeviceHasBeenProvisionedOutput = provisioned;
            Brain = new MainBrain(loggingContext, _service, new BrainApplicationContext());
            // From here on, every action and window call the brain makes is recorded by Page.
            Brain.BrainPuppet = Page;
        }

        public MainBrain Brain { get; }

        public Page Page { get; } = new Page();

        public string Home
        {
            get { return _directory; }
        }

        /// <summary>Takes the protection service down, as its state file says, and waits until the client sees it.</summary>
        public void StopService()
        {
            // Sets online to false in the state file, then polls the online event every 20 ms. It
            // returns once the event is reset or after ten seconds, whichever comes first.
            string stateFile = Path.Combine(_directory, "state.json");
            JObject state = JObject.Parse(File.ReadAllText(stateFile));
            state["online"] = false;
            File.WriteAllText(stateFile, state.ToString());
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (_service.ServerOnlineEvent.WaitOne(0) && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            ((IDisposable)Brain).Dispose();
            _service.Dispose(LoggingContext.DefaultContext, 1000);
            Environment.SetEnvironmentVariable("ZENTEVAN_SERVICE_STATE", null);
            Environment.SetEnvironmentVariable("ZENTEVAN_HOME", null);
            // An IOException while deleting is ignored, which leaves the folder behind rather than
            // failing the test.
            try
            {
                Directory.Delete(_directory, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Plays the page and its window: keeps each dispatchAction payload and each window call.</summary>
    public class Page : IBrainPuppet
    {
        private readonly List<JObject> _actions = new List<JObject>();
        private readonly List<string> _calls = new List<string>();

        /// <summary>The folder the next folder browser returns.</summary>
        public string ChosenFolder { get; set; }

        public int Count
        {
            get { lock (_actions) { return _actions.Count; } }
        }

        public List<JObject> Actions
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the brain
            // keeps adding.
            get { lock (_actions) { return _actions.ToList(); } }
        }

        public List<string> Calls
        {
            get { lock (_calls) { return _calls.ToList(); } }
        }

        /// <summary>Waits up to ten seconds for an action of the type handed over after the first <paramref name="since"/> actions.</summary>
        public JObject WaitFor(MessageType type, int since = 0, Func<JObject, bool> match = null)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                JObject found;
                lock (_actions)
                {
                    // Finds the newest matching action after the first since entries. For example,
                    // with Count 5 taken before a call, Skip(5) ignores the five older answers, so
                    // an earlier reply of the same type can't satisfy the wait. Returns null after
                    // ten seconds.
                    found = _actions.Skip(since).LastOrDefault(a => (string)a["type"] == type.ToString() && (match == null || match(a)));
                }
                if (found != null || DateTime.UtcNow > end)
                {
                    return found;
                }
                Thread.Sleep(20);
            }
        }

        public bool RequireCloseConfirmation { get { return true; } }

        public void InvokeFrontEndAction(LoggingContext loggingContext, BaseBrainUIMessage message)
        {
            // SendPayload hands over the script text, which is parsed as a JSON object and kept in
            // arrival order.
            message.SendPayload(script => { lock (_actions) { _actions.Add(JObject.Parse(script)); } });
        }

        private void Call(string call)
        {
            lock (_calls) { _calls.Add(call); }
        }

        public void CopyToClipboard(LoggingContext loggingContext, string text) { Call("CopyToClipboard " + text); }
        public void OpenSupport(LoggingContext loggingContext, string url) { Call("OpenSupport " + url); }
        public void DontRequireCloseConfirmation(LoggingContext loggingContext) { Call("DontRequireCloseConfirmation"); }
        public void OpenFdaPreferences(LoggingContext loggingContext) { Call("OpenFdaPreferences"); }
        public string GetApplicationMainBundleId(LoggingContext loggingContext) { return "com.zentevan.tests"; }
        public void OpenFinderForFdaDrag(LoggingContext loggingContext) { Call("OpenFinderForFdaDrag"); }
        public void CloseApp(LoggingContext loggingContext) { Call("CloseApp"); }
        /// <summary>
        /// Both folder browsers call back at once with ChosenFolder, which is null unless the test
        /// set it first.
        /// </summary>
        public void OpenRestoreFolderBrowser(LoggingContext loggingContext, HandleRestoreFolderSelectedDelegate callback) { callback(loggingContext, ChosenFolder); }
        public void OpenProtectFolderBrowser(LoggingContext loggingContext, HandleProtectFolderSelectedDelegate callback, object categoryNameString, object categoryExtensionsString, object isInclusionRule) { callback(loggingContext, ChosenFolder, categoryNameString, categoryExtensionsString, isInclusionRule); }
        public void RestartApplication(LoggingContext loggingContext) { Call("RestartApplication"); }
        public void UpdateClient(LoggingContext loggingContext) { Call("UpdateClient"); }
        public void VisitWebsiteLink(LoggingContext loggingContext) { Call("VisitWebsiteLink"); }
        public void ViewLicenseTermsOfServices(LoggingContext loggingContext) { Call("ViewLicenseTermsOfServices"); }
    }
}
