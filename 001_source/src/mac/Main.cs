/*
 * Starts a macOS client whose interface is a web page shown in a native window and driven by an
 * IBrain object. Main first lets command-line handling end the run early. Otherwise it gives
 * InitializeBrain.Go a set of callbacks. ShowForm stores the brain and window sizes in
 * WindowController's static fields and then starts the Cocoa loop, whose AppDelegate builds the
 * WindowController and its Window. Window is the brain's IBrainPuppet: it copies the bundled web
 * app to the temp directory, loads the brain's page, pushes messages into the page as JavaScript,
 * and performs native actions for the brain. Exit records the return code and terminates the app
 * on the main thread.
 */
using System;
using AppKit;
using Foundation;
using CoreGraphics;
using Dalvabex.Common.Infrastructure;
using ui.brain;
using ui.brain.Messages;
using System.Diagnostics;
using System.IO;
using ui.brain.Brains;
using CoreFoundation;
using Dalvabex.Client.Resources;
using mac.browser;
using ui.brain.ProtectionService;

namespace mac
{
    public static class MainClass
    {
        /// <summary>
        /// Returns the code from argument processing if that handled the call; otherwise it returns
        /// whatever the Exit callback last stored, or 0 if Exit never ran.
        /// </summary>
        static int Main(string[] args)
        {
            int exitCode;

            // When arguments exist and the processor reports it handled them, its exitCode is
            // returned at once and no window is created. The proxy getter is passed as a delegate
            // for the processor to use.
            if (args != null && args.Length > 0 && Dalvabex.Client.Infrastructure.ProtectionService.CommandLineParameterProcessing.ProcessArgumentActions("ZenteVan", CommonLogging.CurrentUserProcessContext, args, out exitCode, helpers.MacClientHelper.GetProxySettings))
            {
                return exitCode;
            }

            // Captured by all three callbacks below. It tells Exit whether a Cocoa application
            // exists to terminate.
            var appInitialized = false;
            // Needed because short-circuiting may skip the call above and leave exitCode
            // unassigned. An out argument is also written even when the processor returns false,
            // so it is reset to the default 0.
            exitCode = 0;

            var brainAppContext = new BrainApplicationContext
                              {
                                  ShowForm = (loggingContext, uiBrain, defaultSize, minSize) =>
                                      {
                                          // The static fields must be filled before
                                          // NSApplication.Main. The loop it starts creates the
                                          // AppDelegate, whose WindowController constructor reads
                                          // them.
                                          helpers.MacClientHelper.InitializeNSApplication();
                                          appInitialized = true;
                                          WindowController.UiBrain = uiBrain;
                                          WindowController.DefaultSize = defaultSize;
                                          WindowController.MinSize = minSize;
                                          NSApplication.Main(args);
                                      },
                                  Exit = (loggingContext, returnCode) =>
                                      {
                                          // Stored so that Main returns this code after
                                          // InitializeBrain.Go comes back.
                                          exitCode = returnCode;

                                          // Only records the code when no application was
                                          // initialized, since there is then no Cocoa loop to
                                          // stop.
                                          if (appInitialized && NSApplication.SharedApplication != null)
                                          {
                                              // Terminate is queued on the main thread, and the
                                              // same queued block clears the flag so a later Exit
                                              // does not queue another termination.
                                              NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                                                  {
                                                      NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
                                                      appInitialized = false;
                                                  });
                                          }
                                      },
                                  DiscoverProxy = (loggingContext, protectionService) =>
                                      {
                                          // Reads the system proxy settings through the helper and
                                          // forwards them to the protection service.
                                          var proxySettings = helpers.MacClientHelper.GetProxySettings(loggingContext);
                                          protectionService.SendDiscoveredProxyToService(proxySettings);
                                          // Marks the app as initialized even though no window was
                                          // shown, so a following Exit will try to terminate the
                                          // shared application.
                                          appInitialized = true;
                                      }
                              };

            // Hands control to brain startup, which decides which of these callbacks to invoke;
            // exitCode is read only after this returns.
            InitializeBrain.Go(args, brainAppContext);

            return exitCode;
        }
    }

    /// <summary>
    /// Registered with the Objective-C runtime under this name so Cocoa can instantiate it as the
    /// application delegate.
    /// </summary>
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Kept in a field so the controller, and through it the window, stays referenced while the
        /// app runs.
        /// </summary>
        WindowController browserWindowController;

        public AppDelegate()
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            // The parameterless constructor reads the brain and sizes that ShowForm put in
            // WindowController's static fields.
            browserWindowController = new WindowController();
            
            // Shows the window and makes it key so it receives keyboard input.
            browserWindowController.Window.MakeKeyAndOrderFront(this);
        }

        public override void WillTerminate(NSNotification notification)
        {
        }
            
        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            // Returning true ties the app's lifetime to the single window, so whether the app
            // quits depends on WindowDelegate allowing the close.
            return true;
        }
    }
        
    //.NET application Window hosting a WebView.
    [Register("Window")]
    public class Window : NSWindow, IBrainPuppet
    {
        /// <summary>
        /// Application name used as the target of every AppleScript tell command in
        /// OpenFdaPreferences.
        /// </summary>
        private const string SysPrefsAppName = "System Preferences";
        /// <summary>
        /// Window title that OpenFdaPreferences compares with the trimmed osascript output to
        /// decide whether a pane window is open.
        /// </summary>
        private const string SysPrefsAppPanelName = "Panel";
        /// <summary>
        /// Pane number treated as the startup page. Only panes numbered above it have their own
        /// name queried for use as the window title.
        /// </summary>
        private const int SysPrefsAppStartupPageNumber = 0;
        /// <summary>
        /// Maximum wait in milliseconds for each osascript process started here.
        /// </summary>
        private const int DefaultCommunicationTimeoutInMilliseconds = 10000;

        /// <summary>
        /// Created in the full constructor. Every page load and JavaScript call goes through it,
        /// and ReleaseDesignerOutlets disposes it.
        /// </summary>
        private browser.IWebViewWrapper _webView;
        public Window RootWindow;
        private IBrain _uiBrain;

        /// <summary>
        /// Starts true, so a close request asks the page for confirmation until the brain calls
        /// DontRequireCloseConfirmation.
        /// </summary>
        public bool RequireCloseConfirmation { get; private set; } = true;

        /// <summary>
        /// Runtime constructors that wrap an existing native window; they leave _webView and
        /// _uiBrain unset.
        /// </summary>
        public Window(IntPtr handle)
            : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public Window(NSCoder coder)
            : base(coder)
        {
        }

        /// <summary>
        /// Menu action bound by selector name. The brain, cast to BrainBase, opens the about
        /// dialog; a failure, including a failed cast, is logged and not rethrown.
        /// </summary>
        [Export("aboutButtonClicked:")]
        public void AboutMenuItem(NSObject sender)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppStartup]", "Handling Menu Bar");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "Window.AboutMenuItem"))
            {
                try
                {
                    ((BrainBase)_uiBrain).OpenAboutModal();
                }
                catch (Exception e)
                {
                    methodLogging.LogException(LogLevel.Error, "Exception while trying to set about box configuration", e);
                }
            }
        }

        /// <summary>
        /// Menu action for help. It works like AboutMenuItem but asks the brain to open support.
        /// </summary>
        [Export("helpButtonClicked:")]
        public void HelpMenuItem(NSObject sender)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppStartup]", "Handling Menu Bar");
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "Window.HelpMenuItem"))
            {
                try
                {
                    ((BrainBase)_uiBrain).OpenSupport();
                }
                catch (Exception e)
                {
                    methodLogging.LogException(LogLevel.Error, "Exception while trying to open support info", e);
                }
            }
        }

        /// <summary>
        /// Main construction path, called from WindowController. It registers itself as the brain's
        /// puppet, fills the window with a resizable content view, adds the web view at the same
        /// size, and asks the brain to record the main bundle id with the service.
        /// </summary>
        public Window(LoggingContext loggingContext, CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation, string title, IBrain uiBrain, Size minSize) : base(contentRect, aStyle, bufferingType, deferCreation)
        {
            Title = title;
            _uiBrain = uiBrain;
            // Set before the web view is created, so the brain can call back into this window from
            // the start.
            _uiBrain.BrainPuppet = this;

            ContentView = new NSView(Frame);
            // With autoresizing on both views, the web view follows window resizes without layout
            // code.
            ContentView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            ContentView.AutoresizesSubviews = true;

            // Converts the brain's Size into the CGSize Cocoa uses as the lower bound for user
            // resizing.
            MinSize = new CGSize { Height = minSize.Height, Width = minSize.Width };

            // The web view starts at origin 0,0 with the content view's size and stretches in both
            // directions.
            _webView = browser.WebViewWrapperFactory.Get(new CGRect(0, 0, ContentView.Frame.Width, ContentView.Frame.Height), _uiBrain, NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable);

            ContentView.AddSubview(_webView.NSView);
            ((BrainBase)_uiBrain).SetMainBundleIdForService(loggingContext);
        }

        public override void AwakeFromNib()
        {
            // WindowController calls this by hand after construction, so InitWindow runs for
            // programmatically built windows as well.
            base.AwakeFromNib();

            InitWindow();
        }

        /// <summary>
        /// Installs the close-confirmation delegate, copies the bundle's webApp folder into the
        /// temp directory, and loads the brain's page from there. Any exception is logged and
        /// leaves the window without content.
        /// </summary>
        public void InitWindow()
        {
            LoggingContext loggingContext = new LoggingContext(true,
                                                               "[HybridAppStartup]",
                                                               "Initializing Mac App");

            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "Window.InitWindow"))
            {
                try
                {
                    //get the bundle of this app
                    string bundlePath = NSBundle.MainBundle.BundlePath + "/Contents/Resources/webApp/";
                    // The web app is served from the temp directory rather than from inside the
                    // bundle.
                    string tempPath = System.IO.Path.GetTempPath();

                    //set the delegate
                    this.Delegate = new WindowDelegate(this);

                    //copy the web application to the temp directory
                    CopyDirectory(loggingContext, bundlePath, tempPath);
                    // If Page is "index.html#/service-communication-error?lang=en", the URL is
                    // that string appended to the temp directory path.
                    string url = System.IO.Path.Combine(tempPath, _uiBrain.Page);
                    LoadUrl(url);

                    // InitWindow needs surface in WebWrapper, so must be done after creating surface with CopyDirectory call
                    _webView.InitWindow(loggingContext);
                }
                catch (Exception ex)
                {
                    // Logged only; the window remains open even if the copy or the load failed.
                    methodLogging.LogException(LogLevel.Error, ex);
                }
            }
        }

        public void DontRequireCloseConfirmation(LoggingContext loggingContext)
        {
            // After this call, WindowShouldClose lets the window close without asking the page.
            RequireCloseConfirmation = false;
        }

        private void LoadUrl(string url)
        {
            _webView.LoadUrl(url);
        }

        /// <summary>
        /// Decides whether the window may close. It allows the close when confirmation has been
        /// given or is not required; otherwise it asks the page and refuses this close.
        /// </summary>
        class WindowDelegate : NSWindowDelegate
        {
            /// <summary>
            /// Set by CloseApp before it terminates, so later close requests pass without asking
            /// the page again.
            /// </summary>
            public bool Confirmed { get; set; }
            private IBrainPuppet _brainPuppet;

            public WindowDelegate(IBrainPuppet brainPuppet)
            {
                _brainPuppet = brainPuppet;
            }

            public override bool WindowShouldClose(NSObject sender)
            {
                var loggingContext = new LoggingContext(true,
                                                        "[HybridAppCommunication]",
                                                        "WindowDelegate.WindowShouldClose");

                // Either flag is enough; Confirmed comes from CloseApp and
                // RequireCloseConfirmation is cleared by DontRequireCloseConfirmation.
                if (Confirmed || !_brainPuppet.RequireCloseConfirmation)
                {
                    //we are good to close!
                    return true;
                }

                // Sends the page a RequestCloseConfirmationMessage and keeps the window open.
                // Closing then waits for a later call that sets one of the flags.
                _brainPuppet.InvokeFrontEndAction(loggingContext, new RequestCloseConfirmationMessage());
                return false;
            }
        }

        /// <summary>
        /// Copies a directory tree recursively, overwriting files and creating destination folders
        /// as needed. Each level has its own try, so a failure inside one subdirectory is logged
        /// there and its sibling subdirectories are still copied, while a failed file copy stops
        /// the remaining files at that level.
        /// </summary>
        private static void CopyDirectory(LoggingContext loggingContext, string sourceDirName, string destDirName)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.CopyDirectory"))
            {
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                    DirectoryInfo[] dirs = dir.GetDirectories();

                    if (!dir.Exists)
                    {
                        throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
                    }

                    if (!Directory.Exists(destDirName))
                    {
                        // Creates the destination, including missing parents, on the first run.
                        Directory.CreateDirectory(destDirName);
                    }

                    // All files in directory
                    FileInfo[] files = dir.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        string tempPath = Path.Combine(destDirName, file.Name);
                        // Passing true overwrites files left in the temp directory by an earlier
                        // run.
                        file.CopyTo(tempPath, true);
                    }

                    // All subdirectories
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        string tempPath = Path.Combine(destDirName, subdir.Name);
                        // Each subdirectory is copied to a folder of the same name under the
                        // destination, for example webApp/js goes to the temp directory's js
                        // folder.
                        CopyDirectory(loggingContext, subdir.FullName, tempPath);
                    }
                }
                catch (Exception e)
                {
                    methodLogging.LogException(LogLevel.Error, e);
                }
            }
        }

        /// <summary>
        /// Queues the work on the main thread because the web view must be used there, so callers
        /// on other threads return immediately. The message passes its serialized payload s, and
        /// the page receives it through its dispatchAction function: for s = {"a":1} the script run
        /// is dispatchAction({"a":1}).
        /// </summary>
        public void InvokeFrontEndAction(LoggingContext loggingContext, BaseBrainUIMessage action)
        {
            BeginInvokeOnMainThread(() =>
            {
                using (var method = new MethodLogging(loggingContext,"Window.InvokeFrontEndAction"))
                {
                    try
                    {
                        action.SendPayload(s=>
                        {
                            _webView.EvaluateJavaScript("dispatchAction(" + s + ")");
                        });
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged on the main thread and never reach the caller.
                        method.LogException(LogLevel.Error, ex);
                    }
                }
            });
        }

        private void ReleaseDesignerOutlets()
        {
            // Setting the field to null after disposing makes a second call do nothing.
            if (_webView != null)
            {
                _webView.Dispose();
                _webView = null;
            }
        }

        public void CopyToClipboard(LoggingContext loggingContext, string text) 
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.CopyToClipboard"))
            {
                try
                {
                    // DeclareTypes clears the general pasteboard and claims the legacy string
                    // type, and the text is then stored under that same type.
                    var copiedObjects = new[] { "NSStringPboardType" };
                    NSPasteboard.GeneralPasteboard.DeclareTypes(copiedObjects, null);
                    NSPasteboard.GeneralPasteboard.SetStringForType(text, copiedObjects[0]);
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, ex);
                }
            }
        }

        /// <summary>
        /// Hands the URL to Process.Start as the file name. Failures are logged only at Info level,
        /// because being offline is an expected cause.
        /// </summary>
        public void OpenSupport(LoggingContext loggingContext, string url)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.OpenSupport"))
            {
                try
                {
                    using Process process = new Process { StartInfo = new ProcessStartInfo { FileName = url } };
                    process.Start();
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Info, "Attempting online help raised exception - this is expected if offline", "URL=" + url, ex);
                }
            }
        }

        /// <summary>
        /// Marks the delegate as confirmed first, then queues Terminate on the main thread. The
        /// cast relies on InitWindow having installed WindowDelegate.
        /// </summary>
        public void CloseApp(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.CloseApp"))
            {
                try
                {
                    ((WindowDelegate)Delegate).Confirmed = true;
                    NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                        {
                            NSApplication.SharedApplication.Terminate(this);
                        });
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Failed to terminate application", ex);
                }
            }
        }

        /// <summary>
        /// Starts the application bundle found under /Applications by its resource name. This
        /// method has no logging and no exception handling, so failures reach the caller.
        /// </summary>
        public void RestartApplication(LoggingContext loggingContext)
        {
            string AppName = ResourceHelper.GetResourceString(StringNames.ApplicationName_0);
            // For an application name X this gives /Applications/X.app.
            string applicationPath = "/Applications/" + AppName + ".app";
            using Process process = new Process { StartInfo = new ProcessStartInfo { FileName = applicationPath } };
            process.Start();
        }

        /// <summary>
        /// Runs one process and reports its results through refs. The refs are reset first, so
        /// values from the previous command never carry over. If the start fails, exitCode stays -1
        /// and errMsg holds the exception message.
        /// </summary>
        private void runOsascriptCommand(ProcessStartInfo processStartInfo, ref int exitCode, ref string outputMsg, ref string errMsg)
        {
            exitCode = -1;
            outputMsg = null;
            errMsg = null;

            try
            {
                using (var process = System.Diagnostics.Process.Start(processStartInfo))
                {
                    // If the process is still running when the timeout ends, reading ExitCode
                    // throws, so the catch leaves exitCode at -1 and fills errMsg.
                    process.WaitForExit(DefaultCommunicationTimeoutInMilliseconds);
                    exitCode = process.ExitCode;
                    if (processStartInfo.RedirectStandardOutput)
                    {
                        // Output is read after exit and trimmed, so exact comparisons such as
                        // "Panel", or parsing "true", work on it.
                        outputMsg = process.StandardOutput.ReadToEnd().Trim();
                    }
                    if (processStartInfo.RedirectStandardError)
                    {
                        errMsg = process.StandardError.ReadToEnd().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = String.Format("Unexpected exception for executing osascript process, exception: {0}", ex.Message);
            }

        }

        /// <summary>
        /// Opens the Full Disk Access list in System Preferences through a chain of osascript
        /// calls. If the app is running, it tries to bring its current window back from the Dock.
        /// If any step failed, it quits the app and waits. Then it always reveals the
        /// Privacy_AllFiles anchor and activates the app. exitCode always holds the result of the
        /// most recent command.
        /// </summary>
        public void OpenFdaPreferences(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.OpenFdaPreferences"))
            {
                int exitCode = -1;
                string outputMsg = null;
                string errMsg = null;

                // Starts true so that, if the first query fails and TryParse is skipped, the quit
                // step below is still tried. If the query succeeds but its output does not parse,
                // TryParse sets this to false and exitCode stays 0, so no quit is tried.
                bool isSysPrefsRunning = true;

                // A single ProcessStartInfo is reused, and only Arguments changes between
                // commands. Both streams are redirected so runOsascriptCommand can capture them.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = "osascript",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                try
                {
                    // Produces: -e 'tell application "System Preferences" to get running', whose
                    // output "true" or "false" feeds Boolean.TryParse.
                    processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to get running'", SysPrefsAppName);
                    runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);

                    if (exitCode == 0 && Boolean.TryParse(outputMsg, out isSysPrefsRunning))
                    {
                        //process the current preference panel if system preferences is opened
                        if (isSysPrefsRunning)
                        {
                            // detect if there is any open window of system preferences; get the name of window 1, "Panel" if there is one. "Settings" if there is none.
                            processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to get name of window 1'", SysPrefsAppName);
                            runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);

                            // Any title other than "Panel" skips the restore steps with exitCode
                            // still 0, so no quit follows.
                            if (exitCode == 0 && outputMsg == SysPrefsAppPanelName)
                            {
                                //get the current paneId
                                processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to get number of the current pane'", SysPrefsAppName);
                                runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);

                                int paneId;
                                // A non-numeric answer skips the restore step but leaves exitCode
                                // at 0.
                                if (exitCode == 0 && Int32.TryParse(outputMsg, out paneId))
                                {
                                    //get the current pane name for use in runnig the "miniaturize" command
                                    string paneName = SysPrefsAppName;
                                    // For example, paneId 0 keeps "System Preferences" as the
                                    // title, while paneId 3 queries the pane's own name.
                                    if (paneId > SysPrefsAppStartupPageNumber)
                                    {
                                        processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to get name of the current pane'", SysPrefsAppName);
                                        runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);

                                        if (exitCode == 0)
                                        {
                                            // Newlines in the output become spaces before the name
                                            // is placed inside the next script's quotes.
                                            paneName = outputMsg.Replace('\n', ' ');
                                        }
                                    }

                                    //restore the preference panel from the dock and stall for 1 second if we can get the current pane name correctly
                                    if (exitCode == 0)
                                    {
                                        // For the pane name Security this becomes: tell
                                        // application "System Preferences" to tell window
                                        // "Security" to set miniaturized to false.
                                        processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to tell window \"{1}\" to set miniaturized to false'", SysPrefsAppName, paneName);
                                        runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);
                                        if (exitCode == 0)
                                        {
                                            System.Threading.Thread.Sleep(1000);   // wait for the window animation to finish
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Non-zero here means the last command that ran failed, and the log records
                    // that command's arguments and outputs.
                    if (exitCode != 0)
                    {
                        methodLogging.Log(LogLevel.Error, String.Format("Failed to detect current state of {0}. Running command: {1}; error code: {2}; output message: {3}; error message: {4}",
                            SysPrefsAppName, processStartInfo.Arguments, exitCode, outputMsg, errMsg));
                    }

                    //close System Preferences app
                    if (exitCode != 0 & isSysPrefsRunning)
                    {
                        // Quitting is tried only when a command failed and the app was running or
                        // its state is unknown. After a successful quit, the one-second sleep
                        // gives it time to exit before it is reopened below.
                        processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to quit'", SysPrefsAppName);
                        runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);

                        if (exitCode != 0)
                        {
                            methodLogging.Log(LogLevel.Error, String.Format("Failed to shutdown {0}. Running command: {1}; error code: {2}; output message: {3}; error message: {4}",
                                SysPrefsAppName, processStartInfo.Arguments, exitCode, outputMsg, errMsg));
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }

                    //open the Privacy_AllFiles preferences page and activate the window which should get focus automatically on ios10, but not on MT
                    processStartInfo.Arguments = String.Format("-e 'tell application \"{0}\" to reveal anchor \"Privacy_AllFiles\" of pane id \"com.apple.preference.security\"' -e 'tell application \"{1}\" to activate'",
                        SysPrefsAppName, SysPrefsAppName);
                    // Reveal and activate are two -e statements in one osascript call, and this
                    // call runs whatever the earlier steps returned.
                    runOsascriptCommand(processStartInfo, ref exitCode, ref outputMsg, ref errMsg);

                    if (exitCode != 0)
                    {
                        methodLogging.Log(LogLevel.Error, String.Format("Failed to open 'Security & Pravacy' pane. Running command: {0}; error code: {1}; output message: {2}; error message: {3}",
                            processStartInfo.Arguments, exitCode, outputMsg, errMsg));
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions outside runOsascriptCommand reach here, since that method
                    // catches its own.
                    methodLogging.LogException(LogLevel.Warn, String.Format("Failed to open {0}.", SysPrefsAppName), ex);
                }
            }

        }

        /// <summary>
        /// Loads the bundle three levels above this bundle and returns its identifier. For example,
        /// P/Outer.app/Contents/Sub/Inner.app resolves to P/Outer.app. A null identifier is logged
        /// and returned as is.
        /// </summary>
        public string GetApplicationMainBundleId(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.GetApplicationMainBundleId"))
            {
                string mainBundleId = new NSBundle(Path.Combine(NSBundle.MainBundle.BundlePath, "../../..")).BundleIdentifier;
                methodLogging.Log(LogLevel.Info, string.Format("Get application main bundle id as {0}", mainBundleId));
                return mainBundleId;
            }
        }

        public void OpenFinderForFdaDrag(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.OpenFinderForFdaDrag"))
            {
                int exitCode = -1;

                try
                {
                    // find the app exe path for drag & drop. Do this first, so that osascript is not running if this fails.                
                    // get the first path ignore /../../..
                    // full path excluding .. .
                    string revealPath = Path.GetFullPath(new Uri(NSBundle.MainBundle.BundlePath + "/../../..").LocalPath);
                    methodLogging.Log(LogLevel.Info, "Reveal path: " + revealPath);
                    string appleScript = string.Format(
                        "-e 'tell application \"Finder\" to activate' -e 'tell application \"Finder\" to reveal POSIX file \"{0}\"'",
                        revealPath);
                    // With shell execution, output is not captured, so only the exit code is
                    // checked.
                    ProcessStartInfo osascriptStartInfo = new ProcessStartInfo("osascript", appleScript);
                    osascriptStartInfo.UseShellExecute = true;
                    osascriptStartInfo.CreateNoWindow = false;

                    using (var process = System.Diagnostics.Process.Start(osascriptStartInfo))
                    {
                        // If the timeout ends first, reading ExitCode throws, and the exception is
                        // logged by the catch below.
                        process.WaitForExit(DefaultCommunicationTimeoutInMilliseconds);
                        exitCode = process.ExitCode;
                    }
                    if (exitCode != 0)
                    {
                        methodLogging.Log(LogLevel.Error, "Failed to open Finder for Fda drag");
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Exception while trying to open Finder for Fda drag", ex);
                }
            }
        }

        /// <summary>
        /// Queues the folder panel on the main thread and returns at once; the callback runs later
        /// from HandleProtectLocationSelect. Only if queuing itself throws is the callback run
        /// here, with an empty path, null category values and true in the last position.
        /// </summary>
        public void OpenProtectFolderBrowser(LoggingContext loggingContext, HandleProtectFolderSelectedDelegate callback, object categoryNameString, object categoryExtensionsString, object isInclusionRule)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "WinMainForm.OpenProtectFolderBrowser"))
            {
                try
                {
                    NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                        HandleProtectLocationSelect(callback, categoryNameString, categoryExtensionsString, isInclusionRule));
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Failed to open folder browser (maybe).", ex);
                    callback(loggingContext, string.Empty, null, null, true);
                }
            }
        }

        /// <summary>
        /// Turns the chosen folder's URL into a path under /Volumes and returns false only when the
        /// volume name lookup fails. For example, /Users/a/Docs on a volume named Disk becomes
        /// /Volumes/Disk/Users/a/Docs.
        /// </summary>
        private bool GetSelectedFolder(LoggingContext loggingContext, NSOpenPanel folderSelectionDialog, out string selectedFolder)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "WinMainForm.GetSelectedFolder"))
            {
                selectedFolder = null;
                // Called only after the panel returned OK with single selection, so the first URL
                // is the chosen folder.
                NSUrl url = folderSelectionDialog.Urls[0];

                // If on a mounted share, the path will be fully qualified, e.g "/Volume/MyMountedShare/FolderA", 
                // so just pass the path on.
                if (url.Path.StartsWith("/Volumes/"))
                {
                    // Paths already under /Volumes are returned unchanged.
                    selectedFolder = url.Path;
                    return true;
                }

                NSObject volumeName;
                NSError tryGetResourceError;
                if (url.TryGetResource(new NSString("NSURLVolumeNameKey"), out volumeName, out tryGetResourceError))
                {
                    // The volume name object is turned into text by string concatenation before
                    // the URL path is appended.
                    selectedFolder = "/Volumes/" + volumeName + url.Path;
                    return true;
                }

                methodLogging.Log(LogLevel.Error, string.Format("Failure to lookup Volume. Passing 'null' to OnFolderSelected(), TryGetResource() error: {0}.", tryGetResourceError.Code.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Runs on the main thread and shows a modal panel that accepts one folder. On OK, the
        /// callback gets the path and the three values passed through unchanged. A failed volume
        /// lookup calls back with every value null, while cancel makes no call at all.
        /// </summary>
        private void HandleProtectLocationSelect(HandleProtectFolderSelectedDelegate callback, object categoryNameString, object categoryExtensionsString, object isInclusionRule)
        {
            var loggingContext = new LoggingContext(true,
                                                    "[HybridAppCommunication]",
                                                    "WinMainForm.InvokeOpenFolderBrowserForProtect");

            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "WinMainForm.InvokeOpenFolderBrowserForProtect"))
            {
                try
                {
                    NSOpenPanel folderSelectionDialog = NSOpenPanel.OpenPanel;

                    folderSelectionDialog.CanChooseFiles = false;
                    folderSelectionDialog.CanChooseDirectories = true;
                    folderSelectionDialog.AllowsMultipleSelection = false;
                    folderSelectionDialog.CanCreateDirectories = true;

                    // RunModal blocks the main thread until the user dismisses the panel.
                    var numResult = folderSelectionDialog.RunModal();

                    if (numResult == (nint)1)   // 1 is Ok from NSApplication Object Controls - Additional Constants - Dialog return codes
                    {
                        string selectedFolder;
                        if (GetSelectedFolder(loggingContext, folderSelectionDialog, out selectedFolder))
                        {
                            callback(loggingContext, selectedFolder, categoryNameString, categoryExtensionsString, isInclusionRule);
                        }
                        else
                        {
                            callback(loggingContext, null, null, null, null);
                        }
                    }
                    else
                    {
                        methodLogging.Log(LogLevel.Debug, string.Format("User did not select a folder, not calling OnFolderSelected(), result: {0}", numResult.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Unexpected exception while selecting folder.", ex);
                }
            }
        }

        /// <summary>
        /// Restore counterpart of OpenProtectFolderBrowser. The callback takes only a path, and an
        /// empty string is passed if queuing fails.
        /// </summary>
        public void OpenRestoreFolderBrowser(LoggingContext loggingContext, HandleRestoreFolderSelectedDelegate callback)
        {
            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "WinMainForm.OpenRestoreFolderBrowser"))
            {
                try
                {
                    NSApplication.SharedApplication.BeginInvokeOnMainThread(() =>
                        HandleRestoreLocationSelect(callback));
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Failed to open folder browser (maybe).", ex);
                    callback(loggingContext, string.Empty);
                }
            }
        }

        /// <summary>
        /// Same panel flow as HandleProtectLocationSelect. Success passes the path, a failed volume
        /// lookup passes null, and cancel makes no call.
        /// </summary>
        private void HandleRestoreLocationSelect(HandleRestoreFolderSelectedDelegate callback)
        {
            var loggingContext = new LoggingContext(true,
                                                    "[HybridAppCommunication]",
                                                    "WinMainForm.InvokeOpenFolderBrowserForRestore");

            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "WinMainForm.InvokeOpenFolderBrowserForRestore"))
            {
                try
                {
                    NSOpenPanel folderSelectionDialog = NSOpenPanel.OpenPanel;

                    folderSelectionDialog.CanChooseFiles = false;
                    folderSelectionDialog.CanChooseDirectories = true;
                    folderSelectionDialog.AllowsMultipleSelection = false;
                    folderSelectionDialog.CanCreateDirectories = true;

                    var numResult = folderSelectionDialog.RunModal();

                    if (numResult == (nint)1)   // 1 is Ok from NSApplication Object Controls - Additional Constants - Dialog return codes
                    {
                        string selectedFolder;
                        if (GetSelectedFolder(loggingContext, folderSelectionDialog, out selectedFolder))
                        {
                            callback(loggingContext, selectedFolder);
                        }
                        else
                        {
                            callback(loggingContext, null);
                        }
                    }
                    else
                    {
                        methodLogging.Log(LogLevel.Debug, string.Format("User did not select a folder, not calling OnFolderSelected(), result: {0}", numResult.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Unexpected exception while selecting folder.", ex);
                }
            }
        }

        /// <summary>
        /// Starts osascript with: -e 'do shell script "sudo installer -pkg &lt;path&gt; -target /"
        /// with administrator privileges', which asks for admin credentials. It does not wait for
        /// the installer or check its result.
        /// </summary>
        public void UpdateClient(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "Window.UpdateClient"))
            {
                try
                {
                    string updatePackagePath = "/Library/Application\\\\ Support/ZenteVan/Shared/Updater.pkg";
                    using Process process = new Process();
                    // /usr/sbin/installer Updater.pkg "-target /Applications". -pkg to match what the Client.UpgradeProcessHandler uses
                    string processCommand = "-e 'do shell script \"sudo installer -pkg ";
                    processCommand += updatePackagePath;
                    processCommand += " -target /\"";
                    processCommand += " with administrator privileges'";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.Arguments = processCommand;
                    process.StartInfo.FileName = "osascript";
                    // Only errors raised while starting osascript are caught; what the installer
                    // does afterwards is not observed here.
                    process.Start();
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Failed to start process to update client", ex);
                }
            }
        }

        public void VisitWebsiteLink(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "WinMainForm.OpenWebsiteLink"))
            {
                try
                {
                    // Opens the website address read from the resource strings; failures are
                    // logged only.
                    Process.Start(ResourceHelper.GetResourceString(StringNames.WebsiteLink_0));
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Failed to open website link", ex);
                }
            }
        }

        public void ViewLicenseTermsOfServices(LoggingContext loggingContext)
        {
            using (var methodLogging = new MethodLogging(loggingContext, "WinMainForm.OpenWebsiteLink"))
            {
                try
                {
                    // Opens the terms-of-service address read from the resource strings; failures
                    // are logged only.
                    Process.Start(ResourceHelper.GetResourceString(StringNames.TermsOfServicesLink_0));
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Error, "Failed to open website link", ex);
                }
            }
        }
    }

    /// <summary>
    /// Builds the app's single Window programmatically from static settings that Main's ShowForm
    /// fills before the Cocoa loop starts.
    /// </summary>
    [Register("WindowController")]
    public class WindowController : NSWindowController
    {
        /// <summary>
        /// Read only by the parameterless constructor, so they must be set before AppDelegate runs.
        /// </summary>
        public static ui.brain.Brains.IBrain UiBrain;
        public static Size DefaultSize;
        public static Size MinSize;

        public WindowController(IntPtr handle)
            : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public WindowController(NSCoder coder)
            : base(coder)
        {
        }

        /// <summary>
        /// Passes the name Window to the base constructor, then assigns a Window built in code.
        /// </summary>
        public WindowController()
            : base("Window")
        {
            var loggingContext = new LoggingContext(true,
                                                    "[HybridAppStartup]",
                                                    "Creating Mac Window Controller");

            using (MethodLogging methodLogging = new MethodLogging(loggingContext, "WindowController.WindowController"))
            {
                try
                {
                    //show the app the center of the windows
                    var x = (NSScreen.MainScreen.Frame.Width - DefaultSize.Width) / 2;
                    var y = (NSScreen.MainScreen.Frame.Height - DefaultSize.Height) / 2;
                    var rect = new CGRect(x, y, DefaultSize.Width, DefaultSize.Height);
                    string AppName = ResourceHelper.GetResourceString(StringNames.ApplicationName_0);
                    // Title, close, resize and minimize controls are enabled, and the title comes
                    // from the resource strings.
                    base.Window = new Window(loggingContext, rect, NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable | NSWindowStyle.Miniaturizable, NSBackingStore.Buffered, false, AppName, UiBrain, MinSize);
                    // Called by hand because this window is not loaded from a nib. It runs
                    // InitWindow, which copies the web app and loads the page.
                    Window.AwakeFromNib();
                }
                catch (Exception ex)
                {
                    // Logged only; if construction fails, AppDelegate then gets a controller
                    // without a usable window.
                    methodLogging.LogException(LogLevel.Error, ex);
                }
            }
        }

        //strongly typed window accessor
        public new Window Window
        {
            get
            {
                // The cast relies on the constructor having assigned a Window instance.
                return (Window)base.Window;
            }
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
