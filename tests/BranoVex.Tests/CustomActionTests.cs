/*
 * Tests of the installer's custom actions: each test builds a Session from NAME=value texts, calls
 * one CustomActions method and checks its ActionResult, the properties it leaves in the session,
 * the log it writes and the files, registry keys or processes it touches. Every test works in its
 * own temporary folder, which Dispose deletes. Tests that write under HKLM use a key with a fresh
 * GUID and delete it in finally. One test runs the action in a separate mono process, one serves a
 * local HTTP listener for the action to post to, and one needs a display for a WinForms notice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using BranoVex;
using Dalvabex.Common.Infrastructure.InstallationTracking;
using Ionic.Zip;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace BranoVex.Tests
{
	// Each custom action gets a Session as the runner (Windows Installer's stand-in) builds it from NAME=value texts.
	public class CustomActionTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder, named with
		/// a GUID in "N" format (32 hex digits, no hyphens), and tests never share files.
		/// </summary>
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BranoVexTests-" + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>
		/// Actions are given this path as MsiLogFileLocation or LOG, and the tests read it back to
		/// check what was logged.
		/// </summary>
		private string Log => Path.Combine(dir, "install.log");

		public void Dispose()
		{
			// Recursive, so it also removes whatever the actions left in the folder after each
			// test.
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Joins the entries with ';' into one property, e.g. Deferred("LOG=/t/install.log",
		/// "INSTALLDIR=/t/i") gives "CustomActionData=LOG=/t/install.log;INSTALLDIR=/t/i".
		/// </summary>
		private static Session Deferred(params string[] data)
		{
			return new Session("CustomActionData=" + string.Join(";", data));
		}

		[Fact]
		public void ReadRegistrySettings_OnABrandChange_LetsTheOldShortcutsBeRemoved()
		{
			// The GUID keeps runs from sharing a key; at 1013 key.Substring(9) drops the 9
			// characters of "Software\\", because REGISTRYKEY is given without that prefix.
			string key = "Software\\ZenteVanTest" + Guid.NewGuid().ToString("N");
			// The old Start Menu folder and the old desktop shortcut are named after PREVBRAND
			// "OldBrand" and live in dir, which is also the DesktopFolder passed at 1013.
			string oldStartMenu = Directory.CreateDirectory(Path.Combine(dir, "OldBrand")).FullName;
			File.WriteAllText(Path.Combine(dir, "OldBrand.lnk"), "");
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
			{
				rk.SetValue("INSTALLDIR", @"C:\Program Files\ZenteVan\");
				rk.SetValue("WORKINGDIR", @"C:\ProgramData\ZENTEVAN\");
				rk.SetValue("INSTALLDESKTOPSHORTCUT", "1");
				rk.SetValue("CREATESTARTMENUSHORTCUT", "");
				rk.SetValue("DRIVE", "C:");
				rk.SetValue("PREVSTARTMENUAPPFOLDER", oldStartMenu);
				rk.SetValue("PREVBRAND", "OldBrand");
				rk.SetValue("BUILDINSTALLED", "1234");
			}
			try
			{
				// DesktopFolder ends with "/" so that OldBrand.lnk is found directly inside dir.
				Session session = new Session("MsiLogFileLocation=" + Log, "REGISTRYKEY=" + key.Substring(9), "CURRBRAND=ZenteVan", "BUILDNUM=1234", "DesktopFolder=" + dir + "/");

				Assert.Equal(ActionResult.Success, CustomActions.ReadRegistrySettings(session));
				// CURRBRAND ZenteVan differs from PREVBRAND OldBrand, giving "1"; BUILDNUM 1234
				// equals BUILDINSTALLED 1234, giving SAMEBUILDFOUND "true"; WORKINGSERVICEDIR is
				// WORKINGDIR plus "Service".
				Assert.Equal("1", session["CHANGEOFBRAND"]);
				Assert.Equal("true", session["SAMEBUILDFOUND"]);
				Assert.Equal(@"C:\ProgramData\ZENTEVAN\Service", session["WORKINGSERVICEDIR"]);
				// The stored INSTALLDESKTOPSHORTCUT "1" is read into the ALT property, and the
				// empty CREATESTARTMENUSHORTCUT stays empty.
				Assert.Equal("1", session["ALTINSTALLDESKTOPSHORTCUT"]);
				Assert.Equal("", session["CREATESTARTMENUSHORTCUT"]);

				// Both removals run on the same session, so they see the properties
				// ReadRegistrySettings has just set.
				Assert.Equal(ActionResult.Success, CustomActions.RemoveOldDesktopShortcut(session));
				Assert.Equal(ActionResult.Success, CustomActions.RemoveOldStartMenuOnBrandChange(session));
				Assert.False(File.Exists(Path.Combine(dir, "OldBrand.lnk")));
				Assert.False(Directory.Exists(oldStartMenu));
			}
			finally
			{
				// Runs even when an assertion fails, so no test key is left in HKLM.
				Registry.LocalMachine.DeleteSubKeyTree(key);
			}
		}

		[Fact]
		public void ReadRegistrySettings_WithoutAPreviousInstall_ChangesNothing()
		{
			// The key is never created: the action still succeeds, and Single proves it added
			// nothing beside REGISTRYKEY.
			Session session = new Session("REGISTRYKEY=ZenteVanTest" + Guid.NewGuid().ToString("N"));

			Assert.Equal(ActionResult.Success, CustomActions.ReadRegistrySettings(session));
			Assert.Single(session.Properties);
		}

		[Fact]
		public void ReadRegistrySettings_WithoutAPreviousBrandAndBuild_ReadsTheRest()
		{
			string key = "ZenteVanTest" + Guid.NewGuid().ToString("N");
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey("Software\\" + key))
			{
				rk.SetValue("INSTALLDIR", @"C:\Program Files\ZenteVan\");
				rk.SetValue("WORKINGDIR", @"C:\ProgramData\ZENTEVAN\");
				rk.SetValue("INSTALLDESKTOPSHORTCUT", "1");
				rk.SetValue("CREATESTARTMENUSHORTCUT", "1");
				rk.SetValue("DRIVE", "C:");
				rk.SetValue("PREVSTARTMENUAPPFOLDER", "");
			}
			try
			{
				Session session = new Session("REGISTRYKEY=" + key, "CURRBRAND=ZenteVan", "BUILDNUM=1234");

				Assert.Equal(ActionResult.Success, CustomActions.ReadRegistrySettings(session));
				// With no PREVBRAND and no BUILDINSTALLED stored, CHANGEOFBRAND is "0" and
				// SAMEBUILDFOUND is empty, while the other values are still read.
				Assert.Equal("0", session["CHANGEOFBRAND"]);
				Assert.Equal("", session["SAMEBUILDFOUND"]);
				Assert.Equal(@"C:\ProgramData\ZENTEVAN\Service", session["WORKINGSERVICEDIR"]);
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree("Software\\" + key);
			}
		}

		[Fact]
		public void CheckBoxSwitcher_ClearsAnUncheckedBoxAndChecksTheOther()
		{
			Session session = new Session("INSTALLDESKTOPSHORTCUT=0", "ALTINSTALLDESKTOPSHORTCUT=1");

			Assert.Equal(ActionResult.Success, CustomActions.CheckBoxSwitcher(session));
			// The unchecked box (value "0") clears ALTINSTALLDESKTOPSHORTCUT to empty and sets
			// ALTSTARTCLIENTPOSTACTIVATE to "1".
			Assert.Equal("", session["ALTINSTALLDESKTOPSHORTCUT"]);
			Assert.Equal("1", session["ALTSTARTCLIENTPOSTACTIVATE"]);
		}

		[Fact]
		public void ParameterValidation_RefusesBothServiceIdentities()
		{
			// Both identities set to "1" fails; "0" for one of them counts as not chosen and
			// passes.
			Assert.Equal(ActionResult.Failure, CustomActions.ParameterValidation(new Session("RUNSERVICEASLOCALSYSTEM=1", "RUNSERVICEASADMINUSER=1")));
			Assert.Equal(ActionResult.Success, CustomActions.ParameterValidation(new Session("RUNSERVICEASLOCALSYSTEM=1", "RUNSERVICEASADMINUSER=0")));
		}

		[Fact]
		public void GenerateStrongPassword_InTheRunner_IsDecryptedInAnotherProcess()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			// Runs the action through CustomActionRunner.exe in the test's output folder, so
			// generation happens in a different process; standard output is redirected to read the
			// properties it prints as NAME=value lines.
			ProcessStartInfo start = new ProcessStartInfo("mono", "CustomActionRunner.exe BranoVex.dll GenerateStrongPassword")
			{
				WorkingDirectory = folder,
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			string output;
			using (Process runner = Process.Start(start))
			{
				output = runner.StandardOutput.ReadToEnd();
				runner.WaitForExit();
				Assert.Equal(0, runner.ExitCode);
			}
			// Trim removes a trailing '\r', so lines ending in CRLF still match StartsWith.
			string[] lines = output.Split('\n').Select(l => l.Trim()).ToArray();
			// 16 and 18 are the lengths of "SERVICEPASSWORD=" and "PROTECTEDPASSWORD=", leaving
			// only the values.
			string password = lines.Single(l => l.StartsWith("SERVICEPASSWORD=")).Substring(16);
			string protectedPassword = lines.Single(l => l.StartsWith("PROTECTEDPASSWORD=")).Substring(18);

			// Length must be 64 to 127 inclusive, the protected text must not contain the plain
			// password, and decrypting here with the "CustomActionData" argument must give it back
			// across processes.
			Assert.InRange(password.Length, 64, 127);
			Assert.DoesNotContain(password, protectedPassword);
			Assert.Equal(password, new PasswordGenerator().Decrypt(protectedPassword, "CustomActionData"));
		}

		[Fact]
		public void CleanupWorkingDirectory_DeletesTheWorkingDirectory()
		{
			// The action is given only WORKINGSHAREDDIR, yet its parent ZENTEVAN, with the config
			// file beside Shared, must go entirely.
			string working = Path.Combine(dir, "ZENTEVAN");
			Directory.CreateDirectory(Path.Combine(working, "Shared"));
			File.WriteAllText(Path.Combine(working, "Service.config.xml"), "<x/>");

			Assert.Equal(ActionResult.Success, CustomActions.CleanupWorkingDirectory(Deferred("LOG=" + Log, "WORKINGSHAREDDIR=" + Path.Combine(working, "Shared"))));
			Assert.False(Directory.Exists(working));
			Assert.Contains("Working directory deleted successfully.", File.ReadAllText(Log));
		}

		[Fact]
		public void CleanupWorkingDirectory_OfAMissingDirectory_Succeeds()
		{
			// A missing folder still yields Success, but the log records that cleanup failed.
			Assert.Equal(ActionResult.Success, CustomActions.CleanupWorkingDirectory(Deferred("LOG=" + Log, "WORKINGSHAREDDIR=" + Path.Combine(dir, "ZENTEVAN", "Shared"))));
			Assert.Contains("Working directory cleanup failed.", File.ReadAllText(Log));
		}

		// The deferred data is read past a host key that Windows gives (system drive and WMI): here the action gets that far.
		[Fact]
		public void UpdateConfig_ReachesTheWindowsHostKeyOfTheDeferredData()
		{
			TypeInitializationException e = Assert.Throws<TypeInitializationException>(() => CustomActions.UpdateConfig(Deferred("LOG=" + Log, "WORKINGDIR=" + dir)));

			Assert.Equal(typeof(PostDeferredVariablesHelper).FullName, e.TypeName);
			Assert.Contains("UpdateConfig: Begin", File.ReadAllText(Log));
		}

		[Fact]
		public void AngularUi_IsUnzippedBrandedAndIncinerated()
		{
			// The zip holds index.html and a stock logo; the branded Images folder holds a logo
			// with the text "brand".
			string install = Directory.CreateDirectory(Path.Combine(dir, "install")).FullName;
			string brandedImages = Directory.CreateDirectory(Path.Combine(dir, "Images")).FullName;
			File.WriteAllText(Path.Combine(brandedImages, "logo.png"), "brand");
			using (ZipFile zip = new ZipFile())
			{
				zip.AddEntry("index.html", "<html/>");
				zip.AddEntry("assets/images/logo.png", "stock");
				zip.Save(Path.Combine(install, "uidist.zip"));
			}

			Assert.Equal(ActionResult.Success, CustomActions.UnzipAngularUi(Deferred("LOG=" + Log, "INSTALLDIR=" + install)));
			Assert.True(File.Exists(Path.Combine(install, "ui", "index.html")));
			// Without WORKINGSHAREDDIRTHEMEIMAGES the copy fails; with it the branded logo
			// overwrites the stock one unzipped under ui/assets/images.
			Assert.Equal(ActionResult.Failure, CustomActions.CopyBrandedImages(Deferred("LOG=" + Log, "INSTALLDIR=" + install)));
			Assert.Equal(ActionResult.Success, CustomActions.CopyBrandedImages(Deferred("LOG=" + Log, "WORKINGSHAREDDIRTHEMEIMAGES=" + brandedImages, "INSTALLDIR=" + install)));
			Assert.Equal("brand", File.ReadAllText(Path.Combine(install, "ui", "assets", "images", "logo.png")));
			Assert.Equal(ActionResult.Success, CustomActions.IncinerateUI(Deferred("LOG=" + Log, "INSTALLDIR=" + install)));
			// Incineration leaves the install folder empty, so the unzipped ui folder and
			// uidist.zip are both gone.
			Assert.Empty(Directory.GetFileSystemEntries(install));
		}

		[Fact]
		public void CloseClientCustomAction_ClosesTheClient()
		{
			string client = Path.Combine(dir, "zentevan");
			// A copy of /bin/sleep named zentevan gives a process of that name that would run for
			// 60 seconds; the action must end it within 5000 ms and log its PID.
			File.Copy("/bin/sleep", client);
			using (Process process = Process.Start(client, "60"))
			{
				Assert.Equal(ActionResult.Success, CustomActions.CloseClientCustomAction(new Session("MsiLogFileLocation=" + Log)));
				Assert.True(process.WaitForExit(5000));
				Assert.Contains("attempting to shut down DCClient with PID (" + process.Id + ")", File.ReadAllText(Log));
			}
		}

		[Fact]
		public void DisableActivityCenterMonitoring_ReportsItsFailureToTheTrackingUrl()
		{
			// Binding port 0 makes the system pick a free port; the listener is stopped again so
			// HttpListener can take that port.
			TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
			tcp.Stop();
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add(url);
				listener.Start();
				// Accepts exactly one request and returns its body; the Wait(10000) at 1200 bounds
				// the wait to 10 seconds.
				Task<string> posted = Task.Run(() =>
				{
					HttpListenerContext context = listener.GetContext();
					string body = new StreamReader(context.Request.InputStream).ReadToEnd();
					context.Response.Close();
					return body;
				});
				Guid installId = Guid.NewGuid();

				// The registry call is Windows's (advapi32): here it fails, and the failure is logged and reported.
				Assert.Equal(ActionResult.Failure, CustomActions.DisableActivityCenterMonitoring(Deferred("LOG=" + Log, "INSTALLATIONTRACKINGURL=" + url, "INSTALLATIONFORWARDERTRACKINGURL=",
					"INSTALLATIONTRACKINGLOGFILEPATH=" + Path.Combine(dir, "tracking.log"), "INSTALLINSTANCEID=" + installId, "ProductVersion=9.2.0", "ACTIVATIONCODE=CODE-3", "COMPANYID=")));
				Assert.True(posted.Wait(10000));
				Assert.Contains("<InstallInstanceId>" + installId + "</InstallInstanceId>", posted.Result);
				// The reason code is posted as the enum's numeric value.
				Assert.Contains("<ReasonCode>" + (int)DeviceInstallationStateReason.DJO_UnknownAgentError + "</ReasonCode>", posted.Result);
				Assert.Contains("<value>DisableActivityCenterMonitoring generated an exception.</value>", posted.Result);
				Assert.Contains("ERROR DisableActivityCenterMonitoring: DisableActivityCenterMonitoring generated an exception.", File.ReadAllText(Log));
				// ProductVersion from the deferred data appears as InstallVersion in the tracking
				// log file.
				Assert.Contains("<InstallVersion>9.2.0</InstallVersion>", File.ReadAllText(Path.Combine(dir, "tracking.log")));
			}
		}

		// Needs a display (xvfb-run): the notice is closed as a user would close it.
		[Fact]
		public void MigrateLegacyConfig_ShowsItsNoticeAndSucceeds()
		{
			bool shown = false;
			// A WinForms Timer ticks every 300 ms on the thread running the message loop,
			// including the notice's; each tick closes every open form, and ToList copies
			// OpenForms first because closing a form changes that collection.
			using (Timer timer = new Timer { Interval = 300 })
			{
				timer.Tick += (sender, e) =>
				{
					foreach (Form notice in Application.OpenForms.Cast<Form>().ToList())
					{
						shown = true;
						notice.Close();
					}
				};
				timer.Start();

				Assert.Equal(ActionResult.Success, Legacy.CustomActions.MigrateLegacyConfig(Deferred("LOG=" + Log, "WORKINGDIR=a", "WORKINGSHAREDDIR=b", "WORKINGSERVICEDIR=c", "LEGACYWORKINGDIR=d")));
			}
			Assert.True(shown);
			Assert.Contains("MigrateLegacyConfig: End", File.ReadAllText(Log));
		}
	}
}
