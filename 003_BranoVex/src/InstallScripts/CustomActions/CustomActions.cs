/*
 * Windows Installer custom actions, written against the Deployment Tools Foundation Session API,
 * that set up and tear down an installed agent. They read earlier install settings from the
 * registry, rewrite placeholder tokens in deployed configuration files, choose which account the
 * service runs under, lock down and clean working folders, unpack the web UI, and stop running
 * processes. Immediate actions read and write session properties directly and log to
 * MsiLogFileLocation. Deferred actions get their inputs from CustomActionData, whose "LOG" entry
 * names the log file and whose other entries PostDeferredVariablesHelper loads before they are
 * used. The account logic combines three probes, IsRunningAsAdminUser, CanRunAsAdminUser and
 * IsAREInitialized; each reports trouble through an out flag that its callers treat as a reason to
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using Ionic.Zip;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Dalvabex.Common.Infrastructure.InstallationTracking;

namespace BranoVex
{
    /// <summary>
    /// Each entry point is a public static method marked [CustomAction] that takes the installer
    /// Session and returns an ActionResult. A Failure result goes back to the installer, so an
    /// action that returns Success after catching an error lets the install go on. Private helpers
    /// take the log path and CustomActionData explicitly so that several deferred actions can share
    /// them.
    /// </summary>
    public class CustomActions
    {
        // Paths used to deploy the Angular UI
        private const string AngularUiPath = "ui";
        /// <summary>
        /// Relative path under INSTALLDIR where CopyBrandedImages drops images after UnzipAngularUi
        /// has extracted the UI. It uses forward slashes; Path.Combine appends it unchanged, and
        /// Windows accepts either separator.
        /// </summary>
        private const string AngularUiImagesPath = "ui/assets/images";
        /// <summary>
        /// Archive read from directly inside INSTALLDIR by UnzipAngularUi and deleted again by
        /// IncinerateUI. AngularUiPath above is the folder that both methods treat as the extracted
        /// UI.
        /// </summary>
        private const string AngularUiZipName = "uidist.zip";

        /// <summary>
        /// Architecture codes compared with SYSTEM_INFO.wProcessorArchitecture. GetPlatform matches
        /// only the INTEL and AMD64 values; any other value, these two constants included, maps to
        /// Platform.Unknown.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 65535;

        #region External functions
        /// <summary>
        /// Reads one entry from an INI-style file. CanRunAsAdminUser uses it on a policy template.
        /// The value is copied into the StringBuilder up to nSize characters, and the default
        /// string is returned when the entry is absent.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        static extern uint GetPrivateProfileString(
            string lpAppName, string lpKeyName, string lpDefault,
            StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// Opens a registry key, or creates it when it does not exist, and the disposition says
        /// which happened. The enable and disable actions call it with the 64-bit view flag so that
        /// a 32-bit installer process writes the native hive instead of the WOW64 redirected one.
        /// </summary>
        [DllImportAttribute("advapi32.dll", SetLastError = true)]
        private static extern int RegCreateKeyEx(
          RegistryHive hKey,
          string lpSubKey,
          int Reserved,
          string lpClass,
          RegOption dwOptions,
          RegSAM samDesired,
          [In, Optional]  SECURITY_ATTRIBUTES lpSecurityAttributes,
          out UIntPtr phkResult,
          out RegResult lpdwDisposition
        );

        /// <summary>
        /// Releases the handle returned by RegCreateKeyEx; each of the two actions calls it once
        /// after using the key.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(
            UIntPtr hKey
        );

        /// <summary>
        /// The data parameter is declared as ref int, so this overload can only write a 4-byte
        /// DWORD, and callers must pass a rawDataLength of 4 to match.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(UIntPtr keyBase, string valueName, int reserved, RegistryValueKind type, ref int data, int rawDataLength);

        /// <summary>
        /// Removes a single named value from an open key and leaves the key itself in place.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteValue(UIntPtr keyHandle, string valueName);

        #endregion External functions

        #region Methods

        /// <summary>
        /// Turns a null or empty string into string.Empty and returns any other text unchanged.
        /// Every use in the shown code is for building log lines, so a missing value appears as
        /// blank text.
        /// </summary>
        private static String StringHelper(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text;
        }

        /// <summary>
        /// Token substitution used by UpdateConfig: reads the whole file, replaces every occurrence
        /// of the search text and writes the result back to the same path. The file must already
        /// exist, otherwise the StreamReader constructor throws and the exception passes to the
        /// caller.
        /// </summary>
        private static void SearchReplaceInFile(string strLogFile, string strFilePath, string strSearchText, string strReplaceText)
        {
            using (MethodLogging log = new MethodLogging(strLogFile, "SearchReplaceInFile"))
            {
                log.Log(string.Format("File Path: {0}", StringHelper(strFilePath)));
                log.Log(string.Format("Search Text: {0}", StringHelper(strSearchText)));
                log.Log(string.Format("Replace Text: {0}", StringHelper(strReplaceText)));

                // The reader is closed before the writer opens the same path, so the file is no
                // longer held open when it is truncated for rewriting.
                StreamReader sr = new StreamReader(strFilePath);
                string strFileContents = sr.ReadToEnd();
                sr.Close();

                // Replace in the provided file
                strFileContents = strFileContents.Replace(strSearchText, strReplaceText);

                // StreamWriter(path) truncates the existing file before writing, so the full new
                // contents replace the old ones.
                StreamWriter sw = new StreamWriter(strFilePath);
                sw.Write(strFileContents);
                sw.Close();
            }
        }

        // This wrapper function protects against empty or null session properties reading
        // Such properties cannot be saved into CustomActionData properly
        // Even empty properties cause incorrect CustomActionData generated at MSI, so
        // this wrapper helps to check them so that we avoid cases of setting CustomActionData
        // with empty key/value pairs in MSI tables
        private static string GetSessionString(Session session, string key)
        {
            // Indexer read of an installer property; this is only allowed in immediate actions,
            // which is the kind of action that can pass values on through CustomActionData.
            string value = session[key];
            // CustomActionData uses ";" between key=value pairs and reads a doubled ";;" as one
            // literal semicolon. Doubling them here means that "a;b" is returned as "a;;b" and
            // comes back intact as "a;b" after parsing.
            if (String.IsNullOrEmpty(value))
            {
                return String.Empty;
            }
            // Else
            return value.Replace(";", ";;");
        }

        // update the configuration files
        [CustomAction]
        public static ActionResult UpdateConfig(Session session)
        {
            // Deferred action that fills the tokens in the deployed configuration files with real
            // paths, ports, names and culture. Deferred actions cannot read ordinary session
            // properties, so every input comes from CustomActionData through
            // PostDeferredVariablesHelper.
            CustomActionData customData = session.CustomActionData;
            // The "LOG" entry is the log path that every deferred action in this class reads first
            // and hands to its MethodLogging and helper calls.
            string logFileLocation = customData["LOG"];

            // Every config edit below runs only when the deferred variables were read; otherwise
            // the action logs and still reports Success.
            using (MethodLogging log = new MethodLogging(logFileLocation, "UpdateConfig"))
            {
                // read the deferred properties needed from the CustomActionData
                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(logFileLocation, customData))
                {
                    //
                    // Notifier configuration
                    //
                    string strFilePath = PostDeferredVariablesHelper.WorkingShareDir+"Logging.config.xml";
                    // Directory values from the helper are joined to file names by plain
                    // concatenation, so they must end in a backslash. The replacement value has
                    // its trailing backslash removed: WorkingDir "C:\Data\" is substituted as
                    // "C:\Data".
                    string strSearchText = "[WorkingDirectory]";
                    string strReplaceText = PostDeferredVariablesHelper.WorkingDir;
                    strReplaceText = strReplaceText.TrimEnd('\\');

                    // Each call reads and rewrites its file separately, so a missing file throws
                    // here and stops the remaining substitutions.
                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    //
                    // Service Controller configuration
                    //
                    strFilePath = PostDeferredVariablesHelper.InstallDir + "DCNotifier.exe.config";
                    // The same working-directory token is filled in the notifier executable's
                    // config, which lives in InstallDir rather than in the working share folder.
                    strSearchText = "[WorkingDirectory]";
                    strReplaceText = PostDeferredVariablesHelper.WorkingDir;
                    strReplaceText = strReplaceText.TrimEnd('\\');

                    // Same trimmed working directory as before, so both config files point to one
                    // folder.
                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    //
                    // Protect Service configuration
                    //
                    strFilePath = PostDeferredVariablesHelper.InstallDir + "ZenteVanService.exe.config";
                    // The service config gets two substitutions; the second call rereads the file
                    // the first call has just written.
                    strSearchText = "[WorkingDirectory]";
                    strReplaceText = PostDeferredVariablesHelper.WorkingDir;
                    strReplaceText = strReplaceText.TrimEnd('\\');

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    // [ServiceName] takes the account user name. The service name and the account
                    // name are one value in this class: StopServiceForUpgradeNoElev and
                    // SetServiceUser also use DCSERVICEACCOUNTUSER as the service name.
                    strFilePath = PostDeferredVariablesHelper.InstallDir + "ZenteVanService.exe.config";
                    strSearchText = "[ServiceName]";
                    strReplaceText = PostDeferredVariablesHelper.DCServiceAccountUser;
                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);
                    //
                    // Client configuration
                    //
                    strFilePath = PostDeferredVariablesHelper.WorkingShareDir + "LocalClientSettings.config.xml";
                    // The command port goes in untrimmed and unchanged, and the same value is
                    // written to both the client and the service settings so that the two sides
                    // use one port.
                    strSearchText = "[CommandPort]";
                    strReplaceText = PostDeferredVariablesHelper.CommandPort;

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    // This service settings file is edited again further down through XmlDocument,
                    // and IsAREInitialized reads it later.
                    strFilePath = PostDeferredVariablesHelper.WorkingServiceDir + "LocalServiceSettings.config.xml";
                    strSearchText = "[CommandPort]";
                    strReplaceText = PostDeferredVariablesHelper.CommandPort;

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    // InstallDir is trimmed just as WorkingDir is, so "C:\App\" is substituted as
                    // "C:\App".
                    strFilePath = PostDeferredVariablesHelper.InstallDir + "ZenteVan.exe.config";
                    strSearchText = "[InstallDir]";
                    strReplaceText = PostDeferredVariablesHelper.InstallDir;
                    strReplaceText = strReplaceText.TrimEnd('\\');

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    // strFilePath is not reassigned here, so this second token is replaced in the
                    // same client executable config.
                    strSearchText = "[WorkingDirectory]";
                    strReplaceText = PostDeferredVariablesHelper.WorkingDir;
                    strReplaceText = strReplaceText.TrimEnd('\\');

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    strFilePath = PostDeferredVariablesHelper.WorkingShareDir + "Resource.config.xml";
                    // Product name from the deferred variables, put in the shared resource config
                    // without any change.
                    strSearchText = "[InstallerProductName]";
                    strReplaceText = PostDeferredVariablesHelper.ProductName;

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    strFilePath = PostDeferredVariablesHelper.WorkingShareDir + "Resource.config.xml";
                    strSearchText = "[CultureInfoName]";

                    // The culture token uses the installer's culture only when ForceCulture equals
                    // "INSTALL" in any letter case; otherwise ForceCulture itself is used. Both
                    // come out in upper case: ForceCulture "install" with CultureInfoName "fr-fr"
                    // gives "FR-FR", and ForceCulture "de-de" gives "DE-DE".
                    if (!string.IsNullOrEmpty(PostDeferredVariablesHelper.ForceCulture) && PostDeferredVariablesHelper.ForceCulture.ToUpperInvariant() == "INSTALL")
                    {
                        strReplaceText = PostDeferredVariablesHelper.CultureInfoName.ToUpperInvariant();
                    }
                    else
                    {
                        strReplaceText = PostDeferredVariablesHelper.ForceCulture.ToUpperInvariant();
                    }

                    SearchReplaceInFile(logFileLocation, strFilePath, strSearchText, strReplaceText);

                    //
                    // Because we cache the build num at time of install, store it early. Otherwise if there is a build
                    // interop with the Client and Service the client won't get a chance to update it silently.
                    //
                    strFilePath = PostDeferredVariablesHelper.WorkingServiceDir + "LocalServiceSettings.config.xml";
                    // XmlDocument is used for this edit because it sets an element's text, not a
                    // bracketed token. The file has already passed through SearchReplaceInFile
                    // above, so this load sees the port already filled in.
                    XmlDocument ndoc = new XmlDocument();
                    ndoc.Load(strFilePath);
                    
                    // "//ClientVersion" matches the first element of that name at any depth. The
                    // line after sets its text to BuildNum and saves the whole document back to
                    // the same path.
                    XmlNode nodeBuildNum = ndoc.SelectSingleNode("//" + "ClientVersion");
                    nodeBuildNum.InnerText = PostDeferredVariablesHelper.BuildNum;
                    ndoc.Save(strFilePath);
                }
                else
                {
                    // An unreadable variable set leaves every file untouched, but the action still
                    // returns Success.
                    log.Log("Unable to read the PostDeferredVariables");
                }

                // Success is returned whether or not any file was edited; only an exception
                // escaping a file operation stops this action.
                return ActionResult.Success;
            }
        }

        [CustomAction]
        public static ActionResult ReadRegistrySettings(Session session)
        {
            // Immediate action that restores the previous install's choices from
            // HKLM\Software\<REGISTRYKEY> into session properties and derives the working
            // subfolder paths. A missing key, or a key with no values, leaves every property as it
            // was and returns Success.
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "ReadRegistrySettings"))
            {
                ActionResult status = ActionResult.Success;

                // REGISTRYKEY is joined after "Software\", so the value must be a relative subkey
                // path without a leading backslash.
                string strRegistryFullPath = "Software\\" + session["REGISTRYKEY"];
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(strRegistryFullPath);
                if (rk != null)
                {
                    // INSTALLDIR, WORKINGDIR and DRIVE are read without a default, so they must be
                    // present whenever the key holds any value at all; a missing one makes
                    // ToString throw on null.
                    if (rk.ValueCount > 0)
                    {
                        //
                        // Installation directory
                        //
                        session["INSTALLDIR"] = rk.GetValue("INSTALLDIR").ToString();
                        log.Log(string.Format("INSTALLDIR: {0}", session["INSTALLDIR"]));

                        session["WORKINGDIR"] = rk.GetValue("WORKINGDIR").ToString();
                        log.Log(string.Format("WORKINGDIR: {0}", session["WORKINGDIR"]));

                        // the desktop shortcut choice is stored in a flag with a specific name
                        string valueString = rk.GetValue("INSTALLDESKTOPSHORTCUT", "").ToString();
                        log.Log(string.Format("INSTALLDESKTOPSHORTCUT: {0}", StringHelper(valueString)));
                        // A stored desktop-shortcut flag is copied into ALTINSTALLDESKTOPSHORTCUT,
                        // the alternate property that CheckBoxSwitcher also sets. An empty or
                        // missing flag leaves the current value unchanged.
                        if (!string.IsNullOrEmpty(valueString))
                        {
                            session["ALTINSTALLDESKTOPSHORTCUT"] = valueString;
                        }

                        valueString = rk.GetValue("CREATESTARTMENUSHORTCUT", "").ToString();
                        log.Log(string.Format("CREATESTARTMENUSHORTCUT: {0}", StringHelper(valueString)));
                        // The start-menu flag, in contrast, is written back into the same property
                        // name it was stored under.
                        if (!string.IsNullOrEmpty(valueString))
                        {
                            session["CREATESTARTMENUSHORTCUT"] = valueString;
                        }

                        // The derived folders are built by plain concatenation, so WORKINGDIR must
                        // end with a backslash: "C:\Data\" gives "C:\Data\Service",
                        // "C:\Data\Shared", "C:\Data\Shared\Theme" and
                        // "C:\Data\Shared\Theme\Images".
                        session["WORKINGSERVICEDIR"] = session["WORKINGDIR"] + @"Service";
                        log.Log(string.Format("WORKINGSERVICEDIR: {0}", session["WORKINGSERVICEDIR"]));

                        session["WORKINGSHAREDDIR"] = session["WORKINGDIR"] + @"Shared";
                        log.Log(string.Format("WORKINGSHAREDDIR: {0}", session["WORKINGSHAREDDIR"]));

                        session["WORKINGSHAREDDIRTHEME"] = (session["WORKINGDIR"] + @"Shared\Theme");
                        log.Log(string.Format("WORKINGSHAREDDIRTHEME: {0}", session["WORKINGSHAREDDIRTHEME"]));

                        session["WORKINGSHAREDDIRTHEMEIMAGES"] = (session["WORKINGDIR"] + @"Shared\Theme\Images");
                        log.Log(string.Format("WORKINGSHAREDDIRTHEMEIMAGES: {0}", session["WORKINGSHAREDDIRTHEMEIMAGES"]));

                        session["DRIVE"] = rk.GetValue("DRIVE").ToString();
                        log.Log(string.Format("DRIVE: {0}", session["DRIVE"]));

                        // The Start Menu directory is STARTMENUAPPFOLDER, while 
                        // we read the previous value in PREVSTARTMENUAPPFOLDER
                        string prevStartMenuAppFolder = rk.GetValue("PREVSTARTMENUAPPFOLDER", "").ToString();
                        log.Log(string.Format("PREVSTARTMENUAPPFOLDER: {0}", StringHelper(prevStartMenuAppFolder)));
                        // The previous start-menu folder is only copied when it is present.
                        // RemoveOldStartMenuOnBrandChange later deletes whatever path this
                        // property holds.
                        if (!string.IsNullOrEmpty(prevStartMenuAppFolder))
                        {
                            session["PREVSTARTMENUAPPFOLDER"] = prevStartMenuAppFolder;
                        }

                        // Check whether brand has changed.

                        // And we read the previous brand in PREVBRAND
                        string prevBrand = rk.GetValue("PREVBRAND", "").ToString();
                        log.Log(string.Format("PREVBRAND: {0}", StringHelper(prevBrand)));

                        // If brand has changed, alternate CHANGEOFBRAND =1, 
                        // Else CHANGEOFBRAND = 0.
                        // As such, we will code the IP window displaying the "... installed the other brand ..."
                        // based on CHANGEOFBRAND property.
                        session["CHANGEOFBRAND"] = "0";
                        // CHANGEOFBRAND is reset to "0" first so a stale value cannot survive. It
                        // becomes "1" only when a previous brand is stored and differs from
                        // CURRBRAND in a case-sensitive compare: "Acme" against "acme" counts as a
                        // change, and an empty PREVBRAND never does.
                        if (!string.IsNullOrEmpty(prevBrand))
                        {
                            session["PREVBRAND"] = prevBrand;

                            if (string.Compare(prevBrand, session["CURRBRAND"]) != 0)
                            {
                                session["CHANGEOFBRAND"] = "1";
                            }
                        }

                        log.Log(string.Format("CHANGEOFBRAND: {0}", session["CHANGEOFBRAND"]));

                        // See if the build has changed. We'll store the build num in the install and
                        // if it is the same we can skip copying files. Might speed up an a reinstall or
                        // upgrade of the same build.
                        string buildInstalled = rk.GetValue("BUILDINSTALLED", "").ToString();
                        log.Log(string.Format("BUILDINSTALLED: {0}", StringHelper(buildInstalled)));

                        // SAMEBUILDFOUND is set to "true" only on an exact match, such as stored
                        // "5.2.100" against BUILDNUM "5.2.100". It is never cleared here, so when
                        // the builds differ it keeps whatever value it already had.
                        if (!string.IsNullOrEmpty(buildInstalled) && (string.Compare(session["BUILDNUM"], buildInstalled) == 0))
                        {
                                session["SAMEBUILDFOUND"] = "true";
                        }
                    }
                    // The key is closed only on the path where it was opened; when OpenSubKey
                    // returned null there is nothing to close.
                    rk.Close();
                }
                return status;
            }
        }

        [CustomAction]
        public static ActionResult RemoveOldDesktopShortcut(Session session)
        {
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "RemoveOldDesktopShortcut"))
            {

                // Deletes the shortcut named after the previous brand. MSI folder properties such
                // as DesktopFolder end in a backslash, so "C:\Users\Public\Desktop\" with
                // PREVBRAND "Acme" gives "C:\Users\Public\Desktop\Acme.lnk".
                string StrDesktopFolder = session["DesktopFolder"];
                string strPrevBrand = session["PREVBRAND"];
                string strPath = StrDesktopFolder + strPrevBrand + ".lnk";

                log.Log(String.Format("DesktopFolder: {0}", StringHelper(StrDesktopFolder)));
                log.Log(String.Format("PrevBrand: {0}", StringHelper(strPrevBrand)));


                // With no previous brand the path would end in just ".lnk", so that case is logged
                // and no delete is attempted.
                if (string.IsNullOrEmpty(strPrevBrand))
                {
                    log.Log("Previous Brand was null and we should never get here.");
                }
                else
                {
                    // File.Delete does not throw when the file is already gone, so running this
                    // action a second time is harmless.
                    File.Delete(strPath);
                }

                return ActionResult.Success;
            }
        }

        [CustomAction]
        public static ActionResult RemoveOldStartMenuOnBrandChange(Session session)
        {
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "RemoveOldStartMenuOnBrandChange"))
            {
                // Removes the old start-menu folder with all of its contents. An empty or unset
                // PREVSTARTMENUAPPFOLDER fails the Directory.Exists check, so nothing is deleted.
                if (Directory.Exists(session["PREVSTARTMENUAPPFOLDER"]))
                    Directory.Delete(session["PREVSTARTMENUAPPFOLDER"], true);

                return ActionResult.Success;
            }
        }


        [CustomAction]
        public static ActionResult GenerateStrongPassword(Session session)
        {
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "GenerateStrongPassword"))
            {
                // Makes a new service password in an immediate action. The plain text goes into
                // SERVICEPASSWORD, and an encrypted copy goes into PROTECTEDPASSWORD, which
                // reaches deferred actions as PostDeferredVariablesHelper.ProtectedPassword.
                PasswordGenerator pwGen = new PasswordGenerator();
                string Password = pwGen.Generate(64, 127);

                session["SERVICEPASSWORD"] = Password;

                // The second argument "CustomActionData" is the same value that
                // SetServiceIdentityModel and SetServiceUser pass to Decrypt, so the two calls
                // must keep matching.
                session["PROTECTEDPASSWORD"] = pwGen.Encrypt(Password, "CustomActionData");
            }
            return ActionResult.Success;
        }


        // ParameterValidation: Checks if command-line parameter validation fails
        //
        // Behaviors:
        // UI Install:
        // - If both RUNSERVICEASLOCALSYSTEM and RUNSERVICEASADMINUSER are non-zero, FAILS
        // - Otherwise succeeds
        //
        // Installer Service Install:
        // - If RUNSERVICEASLOCALSYSTEM was not provided, and RUNSERVICEASADMINUSER was provided as non-zero, FAILS
        // - Otherwise succeeds
        //
        [CustomAction]
        public static ActionResult ParameterValidation(Session session)
        {
            // An unset or empty property comes back from GetSessionString as "", and "" is not
            // "0", so here a missing property counts as non-zero just as "1" does.
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "ParameterValidation"))
            {
                string strLocalSystem = GetSessionString(session, "RUNSERVICEASLOCALSYSTEM");
                string strAdminUser = GetSessionString(session, "RUNSERVICEASADMINUSER");

                // Only the combination in which neither value is exactly "0" fails: "1"/"1" fails,
                // "1"/"0" passes, "0"/"" passes, and ""/"" fails.
                if (strLocalSystem != "0" && strAdminUser != "0")
                {
                    log.Log("Cannot continue with new user role: Parameters RUNSERVICEASLOCALSYSTEM and RUNSERVICEASADMINUSER were both provided, and both are non-zero.");
                    return ActionResult.Failure;
                }
            }

            return ActionResult.Success;
        }

        // DoesZenteVanServiceUserExist: Checks if ZenteVanServiceUser exists on the system
        [CustomAction]
        public static ActionResult DoesZenteVanServiceUserExist(Session session)
        {
            // Looks for a local account with the service account name in the machine's own user
            // store, through a machine-scoped PrincipalContext, and records the answer in
            // ZENTEVANSERVICEUSEREXISTS.
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "DoesZenteVanServiceUserExist"))
            using (PrincipalContext machineCtx = new PrincipalContext(ContextType.Machine))
            {
                // A found account sets the property to "1"; a missing account, or any lookup
                // exception, assigns null instead, so later conditions do not see "1".
                try
                {
                    // Try to find the user
                    UserPrincipal usr = UserPrincipal.FindByIdentity(machineCtx, IdentityType.SamAccountName, session["DCSERVICEACCOUNTUSER"].ToString());

                    // If lookup returned a wxisting user
                    session["ZENTEVANSERVICEUSEREXISTS"] = (usr != null) ? "1" : null;

                    if (session["ZENTEVANSERVICEUSEREXISTS"] != null)
                    {
                        log.Log("ZENTEVANSERVICEUSEREXISTS changed to 1");
                        session.Log("ZENTEVANSERVICEUSEREXISTS changed to 1");
                    }
                    else
                    {
                        log.Log("Cannot find user " + session["DCSERVICEACCOUNTUSER"].ToString());
                        session.Log("Cannot find user " + session["DCSERVICEACCOUNTUSER"].ToString());
                    }
                }
                catch (Exception e)
                {
                    log.Log("Attempt to lookup ZenteVanServiceUser failed due to exception: " + e.ToString());
                    session.Log("Attempt to lookup ZenteVanServiceUser failed due to exception: " + e.ToString());

                    // A failed lookup is treated the same as a missing user, and the action still
                    // returns Success so the install can go on.
                    session["ZENTEVANSERVICEUSEREXISTS"] = null;
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SetServiceAccountPrivileges(Session session)
        {
            // Deferred action that gives the service account the deny-logon rights and the backup,
            // restore and traverse privileges through LsaUtility. It runs only when the service
            // already runs under that account rather than LocalSystem.
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "SetServiceAccountPrivileges"))
            {
                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(logFileLocation, customData))
                {
                    string strAccountName = PostDeferredVariablesHelper.DCServiceAccountUser;
                    log.Log("Begin SetServiceAccountPrivileges for user: '" + StringHelper(strAccountName) + "'");

                    // Need SeBackupPrivilege, SeRestorePrivilege for FileACLBackupSemantics
                    // Need SeChangeNotifyPrivilege to bypass folder traverse checking
                    // SeChangeNotifyPrivilege = SE_CHANGE_NOTIFY_NAME = "Bypass traverse checking"
                    // for more detail see https://support.microsoft.com/en-us/kb/283986
                    bool error;
                    // If the running-account probe could not decide, the action fails instead of
                    // guessing which account it has to configure.
                    bool runAsAdminUser = IsRunningAsAdminUser(logFileLocation, customData, out error);

                    if (error)
                    {
                        log.Log("Unable to determine if we are running as an Admin User, fail for safety.");
                        return ActionResult.Failure;
                    }

                    // When the service runs as LocalSystem no right is granted and the action
                    // returns Success straight away.
                    if (runAsAdminUser)
                    {
                        // Every right is attempted even after one has failed, and the failure is
                        // reported only at the end. For example, if only the backup privilege
                        // returns non-zero, the other six are still set and the action returns
                        // Failure.
                        bool anyRightFailed = false;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeDenyBatchLogonRight") != 0)
                            anyRightFailed = true;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeDenyInteractiveLogonRight") != 0)
                            anyRightFailed = true;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeDenyNetworkLogonRight") != 0)
                            anyRightFailed = true;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeDenyRemoteInteractiveLogonRight") != 0)
                            anyRightFailed = true;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeBackupPrivilege") != 0)
                            anyRightFailed = true;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeRestorePrivilege") != 0)
                            anyRightFailed = true;

                        if (LsaUtility.SetRight(logFileLocation, customData, strAccountName, "SeChangeNotifyPrivilege") != 0)
                            anyRightFailed = true;
                        if (anyRightFailed)
                        {
                            return ActionResult.Failure;
                        }
                    }
                    return ActionResult.Success;
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                // Unlike UpdateConfig, an unreadable set of deferred variables makes this action
                // fail.
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult SetWorkingDirectoryACL(Session session)
        {
            // Deferred action that adds the service account to the local administrators group,
            // hides the working folder, grants full control on the working and shared folders, and
            // removes inherited permissions from them.
            using (MethodLogging log = new MethodLogging(session.CustomActionData["LOG"], "SetWorkingDirectoryACL"))
            {
                string username = session.CustomActionData["DCSERVICEACCOUNTUSER"];
                // Well-known SIDs are turned into names so that localized systems get the right
                // group name, and the domain part is cut off: "BUILTIN\Administrators" becomes
                // "Administrators". If a name had no backslash, IndexOf would return -1 and
                // Remove(0, 0) would leave the name whole.
                NTAccount NTGroupAccount = (NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount));
                string Groupaccount = NTGroupAccount.Value.Remove(0, NTGroupAccount.Value.IndexOf(@"\") + 1);

                NTAccount NTWorldAccount = (NTAccount)new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
                string WorldEveryone = NTWorldAccount.Value.Remove(0, NTWorldAccount.Value.IndexOf(@"\") + 1);
  
                // Get everything working by grabbing administrators group
                try
                {
                    // Uses the WinNT directory provider to add the user to the group. Any failure,
                    // including the user already being a member, is only logged and the ACL steps
                    // still run.
                    DirectoryEntry machineEntry = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",computer");
                    DirectoryEntry userEntry = machineEntry.Children.Find(username, "user");
                    DirectoryEntry groupEntry = machineEntry.Children.Find(Groupaccount, "group");
                    groupEntry.Invoke("Add", new object[] { userEntry.Path.ToString() });
                    groupEntry.CommitChanges();
                }
                catch (Exception e)
                {
                    log.Log("Adding admin rights to user failed. Often this is because they already have admin.", e);
                }

                //Set up NTFS rights
                int bGroupSet = 1;
                // WORKINGDIR is marked Hidden; assigning Attributes replaces the folder's earlier
                // attribute flags with Hidden plus Directory.
                DirectoryInfo Directorydata = new DirectoryInfo(session.CustomActionData["WORKINGDIR"]);
                Directorydata.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.Directory;
                // The administrators group gets full control before RemoveDirectoryInheritance is
                // called on the same folder, and the result of that grant decides whether the
                // shared folder is handled.
                bool addbase = (bGroupSet != 0) && DirectoryLockdownSecurity.AddDirectorySecurity(session.CustomActionData["LOG"], session.CustomActionData["WORKINGDIR"], Groupaccount, FileSystemRights.FullControl, AccessControlType.Allow);
                DirectoryLockdownSecurity.RemoveDirectoryInheritance(session.CustomActionData["LOG"], session.CustomActionData["WORKINGDIR"]);

                // The && short-circuit skips the Everyone grant on the shared folder when the base
                // grant failed, but inheritance is still removed from the shared folder either
                // way.
                bool addshared = addbase && DirectoryLockdownSecurity.AddDirectorySecurity(session.CustomActionData["LOG"], session.CustomActionData["WORKINGSHAREDDIR"], WorldEveryone, FileSystemRights.FullControl, AccessControlType.Allow);
                DirectoryLockdownSecurity.RemoveDirectoryInheritance(session.CustomActionData["LOG"], session.CustomActionData["WORKINGSHAREDDIR"]);

                // If both addbase and addshared are true
                return (addbase && addshared) ? ActionResult.Success : ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult GetAccessToExtraFolders(Session session)
        {
            // Deferred action that gives the account running the installer full control over the
            // working folder and its Service, Cache and Databases subfolders, where they exist.
            using (MethodLogging log = new MethodLogging(session.CustomActionData["LOG"], "GetAccessToExtraFolders"))
            {
                // Hack to trim trailing slash off the working folder but leave the shared intact
                string workingDirectory = System.IO.Directory.GetParent(session.CustomActionData["WORKINGSHAREDDIR"].TrimEnd('\\')).FullName;
                // The working folder is the parent of the shared folder: "C:\Data\Shared\" is
                // trimmed to "C:\Data\Shared", whose parent is "C:\Data". Trimming first matters,
                // because the parent of a path ending in a backslash would be the folder itself.
                workingDirectory = workingDirectory.TrimEnd('\\');

                log.Log("GetAccessToExtraFolders passed WorkingDirectory: " + workingDirectory);
                // Starts true and is combined with && for each grant, so after the first failed
                // grant the later grants are skipped. A folder that does not exist is skipped
                // without counting as a failure.
                bool returnValue = true;

                // Add in any other folders we need rights to
                if (System.IO.Directory.Exists(workingDirectory))
                {
                    // WindowsIdentity.GetCurrent() is the account this custom action runs under,
                    // not the service account.
                    returnValue = returnValue && DirectoryLockdownSecurity.AddDirectorySecurity(session.CustomActionData["LOG"], workingDirectory, WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
                }

                if (System.IO.Directory.Exists(workingDirectory + @"\Service"))
                {
                    returnValue = returnValue && DirectoryLockdownSecurity.AddDirectorySecurity(session.CustomActionData["LOG"], workingDirectory + @"\Service", WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
                }

                if (System.IO.Directory.Exists(workingDirectory + @"\Cache"))
                {
                    returnValue = returnValue && DirectoryLockdownSecurity.AddDirectorySecurity(session.CustomActionData["LOG"], workingDirectory + @"\Cache", WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
                }

                if (System.IO.Directory.Exists(workingDirectory + @"\Databases"))
                {
                    returnValue = returnValue && DirectoryLockdownSecurity.AddDirectorySecurity(session.CustomActionData["LOG"], workingDirectory + @"\Databases", WindowsIdentity.GetCurrent().Name, FileSystemRights.FullControl, AccessControlType.Allow);
                }

                return returnValue ? ActionResult.Success : ActionResult.Failure;
            }
        }



        [CustomAction]
        public static ActionResult CleanupWorkingDirectory(Session session)
        {
            using (MethodLogging log = new MethodLogging(session.CustomActionData["LOG"], "CleanupWorkingDirectory"))
            {
                // Deferred action that removes the entire working folder, which it finds from the
                // shared folder's path just as GetAccessToExtraFolders does.
                string workingDirectory = System.IO.Directory.GetParent(session.CustomActionData["WORKINGSHAREDDIR"].TrimEnd('\\')).FullName;
                log.Log(string.Format("Cleaning up working directory: {0}", workingDirectory));
                workingDirectory = workingDirectory.TrimEnd('\\');
                log.Log(string.Format("Working directory cleanup, directory passed: {0}", workingDirectory));

                try
                {
                    // A recursive delete removes every file and subfolder; hidden or locked
                    // contents can make it throw partway through.
                    System.IO.Directory.Delete(workingDirectory, true);
                    log.Log("Working directory deleted successfully.");
                }
                catch (Exception e)
                {
                    log.Log("Working directory cleanup failed.", e, null, true);

                    // If the folder survives, the exception is written to RemovalIssues.log inside
                    // it. CheckWorkingDir looks for this file on a later install and takes it as
                    // the sign that a cleanup failed.
                    if (System.IO.Directory.Exists(workingDirectory))
                    {
                        System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(workingDirectory, @"RemovalIssues.log"));
                        sw.Write(e.ToString());
                        sw.Close();
                    }
                }

                // Success is returned even when the delete failed, so the removal still completes.
                return ActionResult.Success;
            }
        }


        [CustomAction]
        public static ActionResult CheckWorkingDir(Session session)
        {
            // Deferred action that, before a new install proceeds, deletes a working folder left
            // behind by a failed cleanup, detected through the RemovalIssues.log file that
            // CleanupWorkingDirectory writes.
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "CheckWorkingDir"))
            {
                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(logFileLocation, customData))
                {
                    string workingDirectory = PostDeferredVariablesHelper.WorkingDir;
                    log.Log(string.Format("Cleaning up working directory: {0}", workingDirectory));
                    // working directory ini the exe config should be like 'C:\ProgramData\ZENTEVAN\' but not 'C:\ProgramData\ZENTEVAN'
                    // so directive below fails
                    workingDirectory = workingDirectory.TrimEnd('\\');
                    log.Log(string.Format("Working directory cleanup, directory passed: {0}", workingDirectory));

                    try
                    {
                        // if working directory still contain the failed file we probably did a deep clean and failed to remove it.
                        if (File.Exists(System.IO.Path.Combine(workingDirectory, @"RemovalIssues.log")))
                        {
                            // SYSTEM can't access our files anymore and won't delete the hidden folder.
                            // Something about ACLs making it not have permissions on the folder (since the parent 
                            // allows it to delete and have propogate setting). Deleting the folder make it delete 
                            // though and the RemovalIssues.log file used to fail reporting removal issues. 
                            System.IO.Directory.Delete(workingDirectory, true);
                            log.Log("Working directory deleted successfully.");
                        }
                    }
                    catch (Exception e)
                    {
                        session.Log(string.Format("Exception - {0}", e));
                        // Gathers files to attach to the tracking report; the report is sent with
                        // the marker's contents when they can be read.
                        Dictionary<string, string> logFiles = new Dictionary<string, string>();
                        // Reading the marker is best effort: the empty catch makes sure the
                        // failure is still tracked below even when the file cannot be opened.
                        try
                        {
                            System.IO.StreamReader rmReader = new System.IO.StreamReader(System.IO.Path.Combine(workingDirectory, @"RemovalIssues.log"));
                            string rmLogText = rmReader.ReadToEnd();
                            rmReader.Close();
                            logFiles.Add("RemovalIssues.log", rmLogText);
                        }
                        catch
                        {
                        }
                        // The failure is reported with a tracking reason and the action returns
                        // Failure, so the install does not run on top of a folder it could not
                        // clear.
                        log.LogAndTrack(logFileLocation, customData, "Working directory cleanup failed.", e, DeviceInstallationStateReason.DJO_WorkingDirectoryCleanupFailed, logFiles);
                        return ActionResult.Failure;
                    }

                    return ActionResult.Success;
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return ActionResult.Failure;
            }
        }

        // This function tries to shut down the service for an upgrade, assuming we are running versions prior
        // to the new user scheme which requires elevation.
        [CustomAction]
        public static ActionResult StopServiceForUpgradeNoElev(Session session)
        {
            // Immediate action that stops the existing service before an upgrade. The service name
            // equals DCSERVICEACCOUNTUSER with surrounding spaces trimmed.
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "StopServiceForUpgradeNoElev"))
            {
                string strServiceName = session["DCSERVICEACCOUNTUSER"].Trim();
                log.Log("StopServiceForUpgradeNoElev attempting to stop service with name: " + strServiceName);

                try
                {
                    // The ServiceController constructor does not check that the service exists;
                    // reading Status for a missing service throws, and the catch below turns that
                    // into a log line.
                    ServiceController sc = new ServiceController(strServiceName);

                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        log.Log("StopServiceForUpgradeNoElev initating stop");
                        // 120000 ms is two minutes. If the service has not stopped by then,
                        // WaitForStatus throws a timeout that is also logged and ignored.
                        TimeSpan timeout = TimeSpan.FromMilliseconds(120000);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        log.Log("StopServiceForUpgradeNoElev stop succeeded");
                    }
                    else
                    {
                        log.Log("StopServiceForUpgradeNoElev stop not needed");
                    }
                }
                catch (Exception e)
                {
                    log.Log("StopServiceForUpgradeNoElev Exception", e, null, true);
                }

                // This action always reports Success; a service that could not be stopped does not
                // block the upgrade.
                return ActionResult.Success;
            }
        }

        // This function checks if we will fail later so we can fail quickly before we attempt to change the
        // existing service account, which we may not be able to change back.
        // Currently, the app will backout some of the folder rights and files, but the service user will be left
        // changed. At least now we can be accurate about the end state.
        [CustomAction]
        public static ActionResult WillWeFailLater(Session session)
        {
            // Deferred pre-check that fails before the service identity is changed, for the
            // combinations that SetServiceIdentityModel would reject later. Ending early keeps the
            // existing account and service as they were.
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "WillWeFailLater"))
            {
                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(logFileLocation, customData))
                {
                    string prevLocalSystemString = PostDeferredVariablesHelper.RunServiceAsLocalSystem;
                    string prevAdminUserString = PostDeferredVariablesHelper.RunServiceAsAdminUser;
                    string ignoreServiceIdentityFailures = PostDeferredVariablesHelper.IgnoreServiceIdentityFailures;
                    string strDCServiceAccountUsername = PostDeferredVariablesHelper.DCServiceAccountUser;
                    string strBypassGpoRestrictedGroupCheck = PostDeferredVariablesHelper.BypassGpoRestrictedGroupCheck;

                    // Any UpgradeFound value other than "" counts as an upgrade, since it can hold
                    // the key name of the previous product.
                    bool weAreUpgrading = PostDeferredVariablesHelper.UpgradeFound != ""; // can have the key name for previous upgrade
             

                    // need to make these more human readable to compare
                    bool prevRunServiceAsLocal = (prevLocalSystemString != "0");
                    // Any value other than exactly "0", empty included, makes these flags true.
                    bool prevRunServiceAsAdmin = (prevAdminUserString != "0");
                    bool ignoreFailures = (ignoreServiceIdentityFailures != "0");
        
                    bool error;
                    // Whether group policy lets the service account be a local administrator; an
                    // undecidable answer fails at once.
                    bool ableToRunAsAdminUser = CanRunAsAdminUser(logFileLocation, customData, out error);

                    if (error)
                    {
                        log.Log("Unable to determine if we could run as an Admin User, fail for safety.");
                        return ActionResult.Failure;
                    }

                    // if initial install or login and asking for Admin User
                    if (!weAreUpgrading && !prevRunServiceAsLocal && prevRunServiceAsAdmin && !ableToRunAsAdminUser && !ignoreFailures)
                    {
                        // 1st time InstallInstanceId is cleared so we got no InstallInstanceId. We need to differienate it here
                        // specifically to let MOX to include this branch
                        if (String.IsNullOrEmpty(PostDeferredVariablesHelper.InstallInstanceId))
                        {
                            // An empty InstallInstanceId means no tracking identity exists yet, so
                            // the failure is only logged; otherwise it is logged and tracked with
                            // a reason. The IsRunningAsAdminUser, CanRunAsAdminUser and
                            // IsAREInitialized helpers follow the same rule.
                            log.Log("Specifying RUNSERVICEASADMINUSER = 1, we aren't ignoring identity failures and we can't run as an admin user. This will fail later so fail here before Wix does anything with the existing user and service.");
                        }
                        else
                        {
                            log.LogAndTrack(logFileLocation, customData, "Specifying RUNSERVICEASADMINUSER = 1, we aren't ignoring identity failures and we can't run as an admin user. This will fail later so fail here before Wix does anything with the existing user and service.", null, DeviceInstallationStateReason.DJO_CheckForFailureWhilePerfomingAction);
                        }

                        return ActionResult.Failure;
                    }

                    // Two upgrade cases are rejected here. Example: local "0", admin "1", service
                    // now on LocalSystem, policy blocking admins, ignore "0" fails the first test.
                    // Local "1", admin "0", service now on its own account with ARE initialized
                    // and ignore "0" fails the second.
                    if (weAreUpgrading)
                    {
                        // The ARE state and the running account are probed only for upgrades, and
                        // an error in either probe fails the action.
                        bool isAREInitialized = IsAREInitialized(logFileLocation, customData, out error);

                        if (error)
                        {
                            log.Log("Unable to determine if ARE has been initialized, fail for safety.");
                            return ActionResult.Failure;
                        }

                        bool runningAsAdminUser = IsRunningAsAdminUser(logFileLocation, customData, out error);

                        if (error)
                        {
                            log.Log("Unable to determine if we are running as an Admin User, fail for safety.");
                            return ActionResult.Failure;
                        }

                        // if upgrade and asking for Admin User and we are running Local System and we can't upgrade to Admin User and not setting to ignore failures
                        if (!prevRunServiceAsLocal && prevRunServiceAsAdmin && !runningAsAdminUser && !ableToRunAsAdminUser && !ignoreFailures)
                        {
                            log.Log("We are upgrading, changing to run as Admin User but it is not allowed. This will fail later so fail here before Wix does anything with the existing user and service.");
                            return ActionResult.Failure;
                        }

                        // if upgrade to Local System user and are currently running as the Admin User and have an ARE master key initialized and we are not setting to ignore failures
                        if (prevRunServiceAsLocal && !prevRunServiceAsAdmin && runningAsAdminUser && isAREInitialized && !ignoreFailures)
                        {
                            log.Log("We are upgrading, changing to run as Local System but ARE is initialized. This will fail later so fail here before Wix does anything with the existing user and service.");
                            return ActionResult.Failure;
                        }
                    }

                    // Every combination not caught above passes, including both flags "1", which
                    // ParameterValidation already rejects.
                    return ActionResult.Success;
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return ActionResult.Failure;
            }
        }

        // defaults to Local System for new installs if user didn't specify either argument
        // For upgrades it tries to set user to new user mode if asked on the installer command line
        // OR it sets it back to Local System if asked
        // OR it does not account change at all if it can't change, but try to leave agent running for a stable state
        // 
        [CustomAction]
        public static ActionResult SetServiceIdentityModel(Session session)
        {
            // Deferred action that decides the service account from the RUNSERVICEAS... flags, the
            // install kind, the current account, group policy and ARE state. runResult starts as
            // Failure, and each accepted path sets Success; a path that sets nothing fails.
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "SetServiceIdentityModel"))
            {
                ActionResult runResult = ActionResult.Failure;
                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(logFileLocation, customData))
                {
                    PasswordGenerator pwGen = new PasswordGenerator();

                    string prevBuildIdString = PostDeferredVariablesHelper.UpgradeFound;
                    string workingServicePath = PostDeferredVariablesHelper.WorkingServiceDir;
                    string strDCServiceAccountUsername = PostDeferredVariablesHelper.DCServiceAccountUser;
                    string protectedPassword = PostDeferredVariablesHelper.ProtectedPassword;
                    string quotedDecryptedPassword = "";
                    // The protected password is decrypted only when one was passed in; otherwise
                    // an empty string is kept and is used only on the path that calls SetPassword.
                    if (protectedPassword != "")
                    {
                        quotedDecryptedPassword = pwGen.Decrypt(protectedPassword, "CustomActionData");
                    }
                    string prevLocalSystemString = PostDeferredVariablesHelper.RunServiceAsLocalSystem;
                    string prevAdminUserString = PostDeferredVariablesHelper.RunServiceAsAdminUser;
                    string ignoreServiceIdentityFailures = PostDeferredVariablesHelper.IgnoreServiceIdentityFailures;
                    string strBypassGpoRestrictedGroupCheck = PostDeferredVariablesHelper.BypassGpoRestrictedGroupCheck;

                    string sameBuildFound = PostDeferredVariablesHelper.SameBuildFound;
                    

                    bool error;
                    // All three probes run before any branch, so an error in any one fails the
                    // action even when the chosen branch would not need its answer.
                    bool runningAsAdminUser = IsRunningAsAdminUser(logFileLocation, customData, out error);

                    if (error)
                    {
                        log.Log("Unable to determine if we are running as an Admin User, fail for safety.");
                        return ActionResult.Failure;
                    }

                    bool ableToRunAsAdminUser = CanRunAsAdminUser(logFileLocation, customData, out error);

                    if (error)
                    {
                        log.Log("Unable to determine if we could run as an Admin User, fail for safety.");
                        return ActionResult.Failure;
                    }

                    bool isAREInitialized = IsAREInitialized(logFileLocation, customData, out error);

                    if (error)
                    {
                        log.Log("Unable to determine if ARE has been initialized, fail for safety.");
                        return ActionResult.Failure;
                    }

                    // logic for new install
                    if (prevBuildIdString == "" && sameBuildFound == "")
                    {
                        // A new install is one with both UpgradeFound and SameBuildFound empty;
                        // any other mix goes to the upgrade branch below.
                        if (prevLocalSystemString == "0")
                        {
                            // Both flags "0" keeps the default LocalSystem account without
                            // reconfiguring the service.
                            if (prevAdminUserString == "0")
                            {
                                log.Log("SetServiceIdentityModel: Keep at default LocalSystem");
                                runResult = ActionResult.Success;
                            }
                            else
                            {
                                if (ableToRunAsAdminUser)
                                {
                                    log.Log("SetServiceIdentityModel: Clean install with RUNSERVICEASADMINUSER = 1 for service identity and we can run as an Admin user, set the service user to Admin User");

                                    // On a new install the account is switched directly, with no
                                    // SetPassword call; the decrypted password is expected to
                                    // match the account the installer created.
                                    if (SetServiceUser(logFileLocation, customData, ServiceUserType.AdminUser))
                                    {
                                        runResult = ActionResult.Success;
                                    }
                                    else
                                    {
                                        log.LogAndTrack(logFileLocation, customData, "SetServiceIdentityModel: Unable to use Admin User as requested, so failing the install", null, DeviceInstallationStateReason.DJO_ProcessFailureNoUpgrade);
                                    }
                                }
                                else
                                {
                                    log.Log("SetServiceIdentityModel: Local Admin Users are not allowed");
                                    // Only the exact value "1" enables the LocalSystem fallback
                                    // here, so "" or "yes" leave the install failing.
                                    if (ignoreServiceIdentityFailures == "1")
                                    {
                                        log.Log("SetServiceIdentityModel: We are set to ignore service identity failures, so let's try changing to Local System instead.");
                                        if (SetServiceUser(logFileLocation, customData, ServiceUserType.LocalSystem))
                                        {
                                            runResult = ActionResult.Success;
                                        }
                                        else
                                        {
                                            log.LogAndTrack(logFileLocation, customData, "SetServiceIdentityModel: Unable to change to use Local System so we must fail for safety", null, DeviceInstallationStateReason.DJO_ProcessFailure);
                                        }
                                    }
                                    else
                                    {
                                        log.LogAndTrack(logFileLocation, customData, "SetServiceIdentityModel: We aren't set to ignore service identity failures, so we fail for safety.", null, DeviceInstallationStateReason.DJO_ProcessFailureIgnoreIdentityForSecurity);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Local "1" with admin "0" succeeds without change. Local "1" with
                            // admin "1" matches no branch, so runResult stays Failure.
                            if (prevAdminUserString == "0")
                            {
                                log.Log("SetServiceIdentityModel: Clean install with RUNSERVICEASLOCALSYSTEM = 1, so leave user as the default local system");
                                runResult = ActionResult.Success;
                            }
                        }
                    }
                    else
                    {
                        // Upgrade decisions: both "0" keeps whatever account the previous install
                        // used; admin "1" may flip LocalSystem to the account; local "1" may flip
                        // back, subject to the ARE state.
                        if (prevLocalSystemString == "0")
                        {
                            if (prevAdminUserString == "0")
                            {
                                log.Log("SetServiceIdentityModel: Upgrade with RUNSERVICEASLOCALSYSTEM = 0 and RUNSERVICEASADMINUSER = 0. Keep service user what was used for previous install.");
                                runResult = ActionResult.Success;
                            }
                            else
                            {
                                log.Log("SetServiceIdentityModel: Upgrade with RUNSERVICEASLOCALSYSTEM = 0 and RUNSERVICEASADMINUSER = 1.");

                                // A service already running under its own account needs no change,
                                // even when policy would now block a switch.
                                if (runningAsAdminUser)
                                {
                                    log.Log("SetServiceIdentityModel: Upgrade using admin user and we were already running as the Admin User, so no user action is required.");
                                    runResult = ActionResult.Success;
                                }
                                else
                                {
                                    // the following cover the case where we need to change the account to the local admin user

                                    log.Log("SetServiceIdentityModel: We were already as Local System and we want to flip to being an Admin User.");
                                    if (ableToRunAsAdminUser)
                                    {
                                        // The local account's password is reset to the decrypted
                                        // value before the service is pointed at the account,
                                        // because SetServiceUser configures the service with that
                                        // same password, decrypted again from ProtectedPassword.
                                        if (SetPassword(logFileLocation, customData, quotedDecryptedPassword))
                                        {
                                            log.Log("SetServiceIdentityModel: We were allowed to run as an Admin User so change the service identity account.");

                                            if (SetServiceUser(logFileLocation, customData, ServiceUserType.AdminUser))
                                            {
                                                log.Log("SetServiceIdentityModel: We successfully changed the service to Admin User.");
                                                runResult = ActionResult.Success;
                                            }
                                            else
                                            {
                                                log.Log("SetServiceIdentityModel: We failed changing the service to Admin User.");
                                            }
                                        }
                                        else
                                        {
                                            log.Log("SetServiceIdentityModel: We failed to set the service user password, so failed changing the service to Admin User.");
                                        }
                                    }
                                    else
                                    {
                                        log.Log("SetServiceIdentityModel: We aren't allowed to run as an Admin User.");
                                        if (ignoreServiceIdentityFailures == "1")
                                        {
                                            log.Log("SetServiceIdentityModel: But we are told to ignore the service identity failures so revert to Local System and remove the local user.");
                                            if (SetServiceUser(logFileLocation, customData, ServiceUserType.LocalSystem))
                                            {
                                                runResult = ActionResult.Success;
                                            }
                                            else
                                            {
                                                log.Log("SetServiceIdentityModel: We failed changing the service to Local System.");
                                            }
                                        }
                                        else
                                        {
                                            log.Log("SetServiceIdentityModel: We can't run as Admin User and we weren't told to ignore service identity errors.");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (prevAdminUserString == "0")
                            {
                                log.Log("SetServiceIdentityModel: Upgrade with RUNSERVICEASLOCALSYSTEM = 1 and RUNSERVICEASADMINUSER = 0.");
                                log.Log("SetServiceIdentityModel: This is the one that we need to consider ARE.");

                                // Switching to LocalSystem is the only path here that needs the
                                // ARE check; a service already on LocalSystem is simply set to
                                // LocalSystem again.
                                if (!runningAsAdminUser)
                                {
                                    log.Log("SetServiceIdentityModel: We were already running as Local System, so no ARE issues. Just ensure the service is set to run as local system.");
                                    if (SetServiceUser(logFileLocation, customData, ServiceUserType.LocalSystem))
                                    {
                                        runResult = ActionResult.Success;
                                    }
                                    else
                                    {
                                        log.Log("SetServiceIdentityModel: We failed changing the service to Local System.");
                                    }
                                }
                                else
                                {
                                    log.Log("SetServiceIdentityModel: We were running as an Admin User and we want to flip to LocalSystem so need to deal with ARE being possibly initialized.");
                                    // The service goes back to LocalSystem only while ARE is not
                                    // initialized; once it is initialized, the answer depends on
                                    // the ignore flag below.
                                    if (!isAREInitialized)
                                    {
                                        log.Log("SetServiceIdentityModel: ARE was not initialized, change the service user to LocalSystem without losing any ARE info.");
                                        if (SetServiceUser(logFileLocation, customData, ServiceUserType.LocalSystem))
                                        {
                                            runResult = ActionResult.Success;
                                        }
                                        else
                                        {
                                            log.Log("SetServiceIdentityModel: We failed changing the service to Local System.");
                                        }
                                    }
                                    else
                                    {
                                        // handle issues with ARE key and we're not ignoring errors
                                        if (ignoreServiceIdentityFailures == "1")
                                        {
                                            log.Log("We want to run as LocalSystem but we were running as Admin User and ARE has been initialized.");
                                            log.Log("We set to ignore service identity failures so we need to leave running as Admin User.");
                                            // With failures ignored, the service keeps its own
                                            // account and the action succeeds even though
                                            // LocalSystem was asked for.
                                            runResult = ActionResult.Success;
                                        }
                                        else
                                        {
                                            log.Log("We want to run as LocalSystem but we were running as Admin User and ARE has been initialized.");
                                            log.Log("We are not set to ignore service identity failures so we need to fail for safety.");
                                        }
                                    }
                                }
                            }
                            // the install arguments "RUNSERVICEASLOCALSYSTEM = 1" and "RUNSERVICEASADMINUSER = 1" together cause the installer to fail
                        } // [if:Local_System]
                    } // logic for existing service
                    
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                // Every path that did not set Success, including unread deferred variables,
                // returns Failure.
                return runResult; // failure is the default
            }
        }


        /// <summary>
        /// tests whether the service is running under an account other than LocalSystem
        /// </summary>
        /// <param name="msiLogFileLocation"></param>
        /// <param name="customData"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static Boolean IsRunningAsAdminUser(string msiLogFileLocation, CustomActionData customData, out bool error)
        {
            // The service is looked up by the DCSERVICEACCOUNTUSER name, and its configured start
            // account decides the answer.
            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "IsRunningAsAdminUser"))
            {
                bool returnValue = false;
                error = false; // the passed param is an out param

                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(msiLogFileLocation, customData))
                {
                    try
                    {
                        string localStartName = ServiceConfigurator.GetServiceInfo(PostDeferredVariablesHelper.DCServiceAccountUser).startName;

                        // A null start name gives false. Otherwise any name not containing
                        // "LocalSystem" gives true: ".\svcacct" returns true, and "LocalSystem"
                        // returns false.
                        if (localStartName != null)
                        {
                            if (!localStartName.Contains("LocalSystem"))
                            {
                                log.Log("IsRunningAsAdminUser: We are running as an Admin User");
                                returnValue = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // error is set only when the lookup throws; returnValue stays false, and
                        // callers fail as soon as they see the flag.
                        error = true;

                        // 1st time InstallInstanceId is cleared so we got no InstallInstanceId. We need to differienate it here
                        // specifically to let MOX to include this branch
                        if (String.IsNullOrEmpty( PostDeferredVariablesHelper.InstallInstanceId))
                        {
                            log.Log("IsRunningAsAdminUser generated an exception.", e, null, true);
                        } else
                        {
                            log.LogAndTrack(msiLogFileLocation, customData, "IsRunningAsAdminUser generated an exception.", e, DeviceInstallationStateReason.DJO_CheckForFailureWhilePerfomingAction);
                        }
                    }
                }
                else
                {
                    // When the deferred variables cannot be read, the method returns false with
                    // error still false, so callers go on as though the service ran as
                    // LocalSystem.
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return returnValue;
            }
        }

        /// <summary>
        /// tests if able to run as an admin user
        /// </summary>
        /// <param name="msiLogFileLocation"></param>
        /// <param name="customData"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static Boolean CanRunAsAdminUser(string msiLogFileLocation, CustomActionData customData, out bool error)
        {
            // Reads the group-membership entry in the locally applied security policy template and
            // allows an admin account only when that entry is empty or the template is missing.
            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "CanRunAsAdminUser"))
            {
                bool returnValue = false;
                error = false;  // the passed param is an out param

                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(msiLogFileLocation, customData))
                {
                    // Any bypass value other than "0", empty included, skips the policy check and
                    // reports that an admin account is allowed.
                    if (PostDeferredVariablesHelper.BypassGpoRestrictedGroupCheck != "0")
                    {
                        return true;
                    }


                    try
                    {
                        string localwinroot = Environment.GetEnvironmentVariable("SystemRoot");
                        // SystemRoot comes from the environment; if it is unset the path begins
                        // with "\security", and the file-existence check below then decides.
                        string localfilename = localwinroot + @"\security\templates\policies\tmpgptfl.inf";

                        // No policy template at all means no restricted-group policy, so the admin
                        // account is allowed.
                        if (!System.IO.File.Exists(localfilename))
                        {
                            returnValue = true;
                        }
                        else
                        {

                            // A 50-character buffer holds the value, and longer values are cut
                            // off; only whether the result is empty matters here.
                            StringBuilder stringbuilder = new StringBuilder(50);

                            // The default is "", so a missing entry or an empty one both compare
                            // equal to "" and allow the admin account; any listed members block
                            // it.
                            GetPrivateProfileString("Group Membership", "*S-1-5-32-544__Members ", "", stringbuilder, 50, localfilename);
                            returnValue = string.Compare(stringbuilder.ToString(), "") == 0;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed check is reported through error instead of as a refusal, so
                        // callers fail explicitly rather than picking an account.
                        error = true;

                        // 1st time InstallInstanceId is cleared so we got no InstallInstanceId. We need to differienate it here
                        // specifically to let MOX to include this branch
                        if (String.IsNullOrEmpty(PostDeferredVariablesHelper.InstallInstanceId))
                        {
                            log.Log("CanRunAsAdminUser generated an exception.", e, null, true);
                        } else
                        {
                            log.LogAndTrack(msiLogFileLocation, customData, "CanRunAsAdminUser generated an exception.", e, DeviceInstallationStateReason.DJO_CheckForFailureWhilePerfomingAction);
                        }
                        
                    }
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Reads the service settings XML in WorkingServiceDir, the same file UpdateConfig edits,
        /// to learn whether ARE was initialized. A missing AreInitializationState element means
        /// false, and a file that cannot be loaded sets error.
        /// </summary>
        private static Boolean IsAREInitialized(string msiLogFileLocation, CustomActionData customData, out bool error)
        {
            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "IsAREInitialized"))
            {
                bool returnValue = false;
                error = false; // the passed param is an out param

                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(msiLogFileLocation, customData))
                {
                    try
                    {
                        // Path.Combine inserts a separator when WorkingServiceDir has none, so
                        // "C:\Data\Service" and "C:\Data\Service\" give the same path.
                        string localAreMasterKeyFilePath = System.IO.Path.Combine(PostDeferredVariablesHelper.WorkingServiceDir, "LocalServiceSettings.config.xml");

                        XmlDocument doc = new XmlDocument();
                        doc.Load(localAreMasterKeyFilePath);

                        XmlNode node = doc.SelectSingleNode("//" + "AreInitializationState");

                        if (node != null)
                        {
                            // The third argument makes the comparison ignore case, so the state
                            // text matches in any letter case; any other text, empty included,
                            // gives false.
                            if (string.Compare(node.InnerText, "EnabledAndSuccessfullyIntialized", true) == 0)
                            {
                                returnValue = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        error = true;

                        // 1st time InstallInstanceId is cleared so we got no InstallInstanceId. We need to differienate it here
                        // specifically to let MOX to include this branch
                        if (String.IsNullOrEmpty(PostDeferredVariablesHelper.InstallInstanceId))
                        {
                            log.Log("IsAREInitialized generated an exception.", e, null, true);
                        }
                        else
                        {
                            log.LogAndTrack(msiLogFileLocation, customData, "IsAREInitialized generated an exception.", e, DeviceInstallationStateReason.DJO_CheckForFailureWhilePerfomingAction);
                        }
                    }
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Target account for SetServiceUser; the numeric values are not used anywhere in the shown
        /// code.
        /// </summary>
        private enum ServiceUserType
        {
            LocalSystem = 0,
            AdminUser   = 1
        };

        // change the user used to run the service
        // 
        // LocalSystem uses no password, the admin user uses the decrypted protected password
        //

        private static Boolean SetServiceUser(string msiLogFileLocation, CustomActionData customData, ServiceUserType serviceUserType)
        {
            // Re-points the service at LocalSystem or at its own account through
            // ServiceConfigurator. It returns true only when the change completes without an
            // exception, and any exception is tracked with the change-user reason.
            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "SetServiceUser"))
            {
                bool returnValue = false;

                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(msiLogFileLocation, customData))
                {
                    try
                    {
                        switch (serviceUserType)
                        {
                            case ServiceUserType.LocalSystem:
                                // LocalSystem takes an empty password.
                                ServiceConfigurator.ChangeAccount(PostDeferredVariablesHelper.DCServiceAccountUser, "LocalSystem", "");
                                break;

                            case ServiceUserType.AdminUser:
                                log.Log("Trying to change to admin user");

                                PasswordGenerator pwGen = new PasswordGenerator();
                                // The password is decrypted again from ProtectedPassword with the
                                // same second argument that GenerateStrongPassword used to encrypt
                                // it.
                                string quotedDecryptedPassword = pwGen.Decrypt(PostDeferredVariablesHelper.ProtectedPassword, "CustomActionData");

                                // The account name equals the service name, so
                                // DCServiceAccountUser is passed twice: once as the service and
                                // once as its logon account.
                                ServiceConfigurator.ChangeAccount(PostDeferredVariablesHelper.DCServiceAccountUser, PostDeferredVariablesHelper.DCServiceAccountUser, quotedDecryptedPassword);

                                break;
                        }
                        returnValue = true;
                    }
                    catch (Exception e)
                    {
                        log.LogAndTrack(msiLogFileLocation, customData, "SetServiceUser generated an exception.", e, DeviceInstallationStateReason.DJO_ChangeServiceUserFailure);
                    }
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return returnValue;
            }
        }

        // Set a new account password
        // 
        // sPassword must be quoted on input.

        private static Boolean SetPassword(string msiLogFileLocation, CustomActionData customData, string sPassword)
        {
            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "SetPassword"))
            {
                bool returnValue = false;
                if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(msiLogFileLocation, customData))
                {
                    try
                    {
                        // The WinNT provider binds to the local machine's accounts, and
                        // SetPassword is invoked on the account that shares the service name;
                        // CommitChanges saves the change before the entry is closed.
                        DirectoryEntry machineEntry = new DirectoryEntry("WinNT://" + System.Environment.MachineName);
                        DirectoryEntry userEntry = machineEntry.Children.Find(PostDeferredVariablesHelper.DCServiceAccountUser, "User");
                        userEntry.Invoke("SetPassword", new object[] { sPassword });
                        userEntry.CommitChanges();
                        userEntry.Close();
                        // true only after every step succeeds; any exception is tracked with the
                        // password-failure reason and leaves it false.
                        returnValue = true;
                    }
                    catch (Exception e)
                    {
                        log.LogAndTrack(msiLogFileLocation, customData, "SetPassword generated an exception.", e, DeviceInstallationStateReason.DJO_SetServiceUserPasswordFailure);
                    }
                }
                else
                {
                    log.Log("Unable to read the PostDeferredVariables");
                }

                return returnValue;
            }
        }

        [CustomAction]
        public static ActionResult UnzipAngularUi(Session session)
        {
            string msiLogFileLocation = session.CustomActionData["LOG"];
            string installDir = session.CustomActionData["INSTALLDIR"];

            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "UnzipAngularUi"))
            {
                try
                {
                    string angularUIPath = Path.Combine(installDir, AngularUiPath);
                    log.Log(string.Format("UnzipAngularUi Path={0}", angularUIPath));
                    ZipFile uiZipFile = null;
                    using (uiZipFile = Ionic.Zip.ZipFile.Read(Path.Combine(installDir, AngularUiZipName)))
                    {
                        // Existing files are overwritten without prompting, so a repair or upgrade
                        // replaces the UI in place; files absent from the archive stay where they
                        // are.
                        uiZipFile.ExtractAll(angularUIPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                catch (Exception e)
                {
                    // A missing or unreadable archive, or a failed extract, fails the action.
                    log.Log("Unexpected exception unzipping Angular UI.", e, null, true);
                    return ActionResult.Failure;
                }
            }
            return ActionResult.Success;
        }

        //
        // This function moves the branded images into the ANGULAR UI directory after the UI has been unzipped.
        //
        [CustomAction]
        public static ActionResult CopyBrandedImages(Session session)
        {
            // Exactly three CustomActionData entries are required: LOG,
            // WORKINGSHAREDDIRTHEMEIMAGES and INSTALLDIR. Any other count fails at once, before a
            // log exists.
            if (session.CustomActionData.Count != 3)
            {
                return ActionResult.Failure;
            }

            string msiLogFileLocation = session.CustomActionData["LOG"];
            string brandedImagesFullPath = session.CustomActionData["WORKINGSHAREDDIRTHEMEIMAGES"];
            string angularUiImagesFullPath = Path.Combine(session.CustomActionData["INSTALLDIR"], AngularUiImagesPath);

            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "CopyBrandedImages"))
            {
                try
                {
                    log.Log(string.Format("CopyBrandedImages brandedImagesFullPath=\"{0}\" angularUiImagesFullPath=\"{1}\"", brandedImagesFullPath, angularUiImagesFullPath));
                    // Only files directly in the branded images folder are copied; subfolders are
                    // ignored.
                    string[] brandedImages = Directory.GetFiles(brandedImagesFullPath);
                    foreach (string brandedImage in brandedImages)
                    {
                        log.Log(string.Format("CopyBrandedImages copying {0}", brandedImage));
                        // Existing images are overwritten. The target folder must already exist,
                        // so UnzipAngularUi has to run first, or File.Copy throws and the action
                        // fails.
                        File.Copy(brandedImage, Path.Combine(angularUiImagesFullPath, Path.GetFileName(brandedImage)), true);
                    }
                }
                catch (Exception e)
                {
                    log.Log("Unexpected exception copying branded images.", e, null, true);
                    return ActionResult.Failure;
                }
            }
            return ActionResult.Success;
        }

        // remove the service account if it was created
        [CustomAction]
        public static ActionResult RemoveLocalUser(Session session)
        {
            // Deferred action that deletes the local service account through the WinNT provider.
            // Every failure is caught, and the action always returns Success.
            using (MethodLogging log = new MethodLogging(session.CustomActionData["LOG"], "RemoveLocalUser"))
            {
                string strUser = session.CustomActionData["DCSERVICEACCOUNTUSER"];

                try
                {
                    DirectoryEntry machineEntry = new DirectoryEntry("WinNT://" + System.Environment.MachineName.ToString());
                    DirectoryEntries machineEntries = machineEntry.Children;

                    DirectoryEntry userEntry = machineEntries.Find(strUser, "User");
                    // Find throws when no account has that name, and the catch below handles that
                    // case.
                    machineEntries.Remove(userEntry);
                }
                // Refer to MSDN: "A value of  -2147022675 indicates the specified user is not found, so just ignore it."
                catch (System.Runtime.InteropServices.COMException e)
                {
                    if (e.ErrorCode != -2147022675)
                    {
                        log.Log("RemoveLocalUser generated a COM exception.", e, null, true);
                    }
                }
                catch (Exception e)
                {
                    log.Log("RemoveLocalUser generated an exception.", e, null, true);
                }

                return ActionResult.Success;
            }
        }

        [CustomAction]
        public static ActionResult DisableActivityCenterMonitoring(Session session)
        {
            // Deferred action that sets the DisableMonitoring DWORD to 1 under the WindowsBackup
            // key in the 64-bit registry view and then has the system re-read its backup
            // notification settings.
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "DisableActivityCenterMonitoring"))
            {
                var runResult = ActionResult.Success;
                try
                {
                    RegResult result;
                    UIntPtr resultKey;

                    SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();

                    // The integer results of the native registry calls are not checked, so only
                    // managed exceptions reach the catch below.
                    RegCreateKeyEx(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsBackup", 0, string.Empty, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.Write, securityAttributes, out resultKey, out result);

                    // data is passed by reference as a 4-byte DWORD, which is why the length
                    // argument is 4.
                    int data = 1;
                    RegSetValueEx(resultKey, "DisableMonitoring", 0, RegistryValueKind.DWord, ref data, 4);
                    RegCloseKey(resultKey);
                    // The notification step runs after the key is closed, so the value is already
                    // written when the configuration program reads it.
                    ProcessBackupMonitoringNotification(session);
                }
                catch (Exception e)
                {
                    log.LogAndTrack(logFileLocation, customData, "DisableActivityCenterMonitoring generated an exception.", e, DeviceInstallationStateReason.DJO_UnknownAgentError);
                    runResult = ActionResult.Failure;
                }
                return runResult;
            }
        }

        [CustomAction]
        public static ActionResult EnableActivityCenterMonitoring(Session session)
        {
            // Reverse of the disable action: the key is opened or created the same way, the
            // DisableMonitoring value is deleted, and the notification step runs again.
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "EnableActivityCenterMonitoring"))
            {
                var runResult = ActionResult.Success;
                try
                {
                    RegResult result;
                    UIntPtr resultKey;

                    SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();

                    RegCreateKeyEx(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsBackup", 0, string.Empty, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.Write, securityAttributes, out resultKey, out result);

                    RegDeleteValue(resultKey, "DisableMonitoring");
                    RegCloseKey(resultKey);
                    ProcessBackupMonitoringNotification(session);
                }
                catch (Exception e)
                {
                    log.LogAndTrack(logFileLocation, customData, "EnableActivityCenterMonitoring generated an exception.", e, DeviceInstallationStateReason.DJO_UnknownAgentError);
                    runResult = ActionResult.Failure;
                }
                return runResult;
            }
        }

        /// <summary>
        /// Result of GetPlatform; ProcessBackupMonitoringNotification treats only X86 specially.
        /// </summary>
        private enum Platform
        {
            X86 = 0,
            X64 = 1,
            Unknown = 2
        }

        /// <summary>
        /// Flags passed as samDesired to RegCreateKeyEx. The WOW64 bits select which registry view
        /// is opened and are OR-ed with an access mask.
        /// </summary>
        [Flags()]
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            /// <summary>
            /// 0x20019 equals 0x20000 + QueryValue (0x1) + EnumerateSubKeys (0x8) + Notify (0x10).
            /// </summary>
            Read = 0x00020019,
            /// <summary>
            /// 0x20006 equals 0x20000 + SetValue (0x2) + CreateSubKey (0x4); combined with
            /// WOW64_64Key the call passes 0x20106.
            /// </summary>
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// Options for RegCreateKeyEx; the actions here only pass NonVolatile, which is 0, so the
        /// key persists.
        /// </summary>
        [Flags()]
        public enum RegOption
        {
            NonVolatile = 0x00000000,   // (Default) Key is preserved when system is rebooted
            Volatile = 0x00000001,   // Key is not preserved when system is rebooted
            CreateLink = 0x00000002,
            BackupRestore = 0x00000004,
            OpenLink = 0x00000008
        }

        /// <summary>
        /// Disposition RegCreateKeyEx reports back; the actions receive it but do not read it.
        /// </summary>
        public enum RegResult
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002
        }

        /// SECURITY_ATTRIBUTES->nLength
        /// Set to the size of the structure in bytes.
        /// SECURITY_ATTRIBUTES->lpSecurityDescriptor
        /// Any valid security descriptor, or  IntPtr.Zero to assign the default security descriptor associated with the access token of the calling process.
        /// SECURITY_ATTRIBUTES->bInheritHandle
        /// Specifies whether the returned handle is to be inherited by a new process during process creation. If  TRUE, the returned handle will be inherited, otherwise IntPtr.Zero.
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Declared as a class, so passing an instance marshals a pointer to it, which is what
            /// RegCreateKeyEx takes; a new instance has every field zero.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>
        /// Sequential layout mirrors the native SYSTEM_INFO structure field by field, so
        /// GetNativeSystemInfo can fill it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            /// <summary>
            /// UIntPtr gives this mask the native pointer width, keeping the later fields at the
            /// right offsets in both 32- and 64-bit processes.
            /// </summary>
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// GetNativeSystemInfo reports the machine's real architecture even to a 32-bit process
        /// running under WOW64.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        private static Platform GetPlatform(string msiLogFileLocation)
        {
            // Maps the native processor architecture to a Platform: INTEL gives X86 and AMD64
            // gives X64.
            using (MethodLogging log = new MethodLogging(msiLogFileLocation, "GetPlatform"))
            {
                SYSTEM_INFO systemInfo = new SYSTEM_INFO();

                GetNativeSystemInfo(ref systemInfo);

                switch (systemInfo.wProcessorArchitecture)
                {
                    case PROCESSOR_ARCHITECTURE_INTEL:
                        return Platform.X86;

                    case PROCESSOR_ARCHITECTURE_AMD64:
                        return Platform.X64;
                }

                // Any other architecture, IA64 included, returns Unknown.
                return Platform.Unknown;
            }
        }

        /// <summary>
        /// Starts the system backup configuration program with /CONFIGNOTIFICATION so it picks up
        /// the monitoring change made by the enable or disable action.
        /// </summary>
        private static void ProcessBackupMonitoringNotification(Session session)
        {
            CustomActionData customData = session.CustomActionData;
            string logFileLocation = customData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "ProcessBackupMonitoringNotification"))
            {
                try
                {
                    // Every platform other than X86, Unknown included, uses Sysnative, which lets
                    // a 32-bit process on 64-bit Windows reach the real System32 instead of the
                    // redirected one.
                    var platformRelativePath = GetPlatform(logFileLocation) == Platform.X86 ? @"System32\sdclt.exe" : @"Sysnative\sdclt.exe";
                    log.Log(string.Format("Path to sdclt is: {0}", platformRelativePath));

                    var process = new ProcessStartInfo(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), platformRelativePath));
                    process.Arguments = "/CONFIGNOTIFICATION";
                    // The program is started without waiting for it to finish, so the calling
                    // action returns regardless of its outcome.
                    Process.Start(process);
                }
                catch (Exception e)
                {
                    // Errors are tracked but not rethrown, so the enable and disable actions still
                    // return Success when only this step fails.
                    log.LogAndTrack(logFileLocation, customData, "ProcessBackupMonitoringNotification generated an exception.", e, DeviceInstallationStateReason.DJO_ProcessBackupMonitoringFailed);
                }
            }
        }
        #endregion Methods

        // Adds support for the check boxes in the UI.
        [CustomAction]
        public static ActionResult CheckBoxSwitcher(Session session)
        {
            // Immediate action that mirrors the dialog check boxes into ALT properties: only the
            // exact value "0" clears one. INSTALLDESKTOPSHORTCUT "0" sets "" and "1" sets "1", and
            // an unset property, read as "", also gives "1".
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "CheckBoxSwitcher"))
            {
                if (session["INSTALLDESKTOPSHORTCUT"] == "0")
                {
                    session["ALTINSTALLDESKTOPSHORTCUT"] = "";
                }
                else
                {
                    session["ALTINSTALLDESKTOPSHORTCUT"] = "1";
                }

                if (session["STARTCLIENTPOSTACTIVATE"] == "0")
                {
                    session["ALTSTARTCLIENTPOSTACTIVATE"] = "";
                }
                else
                {
                    session["ALTSTARTCLIENTPOSTACTIVATE"] = "1";
                }

                return ActionResult.Success;
            }
        }

        [CustomAction]
        public static ActionResult IncinerateUI(Session session)
        {
            // Deferred action that deletes the extracted UI folder and the UI archive from
            // INSTALLDIR, each only if it exists.
            using (MethodLogging log = new MethodLogging(session.CustomActionData["LOG"], "IncinerateUI"))
            {
                string strUIDirectory = Path.Combine(session.CustomActionData["INSTALLDIR"], AngularUiPath);
                string strUIZip = Path.Combine(session.CustomActionData["INSTALLDIR"], AngularUiZipName);
                
                log.Log(string.Format("Cleaning up UI Directory: {0}", strUIDirectory));

                try
                {
                    if (Directory.Exists(strUIDirectory))
                    {
                        Directory.Delete(strUIDirectory, true);
                    }

                    if (File.Exists(strUIZip))
                    {
                        File.Delete(strUIZip);
                    }
                }
                catch (Exception e)
                {
                    log.Log("Cannot able to delete the UI Directory", e, null, true);

                    // When the folder survives the failed delete, the exception is written to
                    // RemovalIssues.log inside it, and the action then returns Failure.
                    if (Directory.Exists(strUIDirectory))
                    {
                        using (StreamWriter sw = new StreamWriter(Path.Combine(strUIDirectory,@"RemovalIssues.log")))
                        {
                            sw.Write(e.ToString());
                        }
                    }
                    return ActionResult.Failure;
                }

                return ActionResult.Success;
            }
        }

        //
        // This function shuts down the Notifier and the ServiceController from the menu
        //
        [CustomAction]
        public static ActionResult ShutdownProcesses(Session session)
        {
            // Deferred action that closes every notifier process in every session and then closes
            // client processes through CloseClients. It always returns Success, because every
            // failure is caught and logged.
            using (MethodLogging log = new MethodLogging(session.CustomActionData["LOG"], "ShutdownProcesses"))
            {
                try
                {
                    Process p = Process.GetCurrentProcess();
                    string strMyPid = p.Id.ToString();
                    string strMySessionId = p.SessionId.ToString();
                    log.Log(string.Format("The installer is PID ({0}) in session ({1})", strMyPid, strMySessionId));

                    // Shutdown the notifier so we can update it. We can't listen for the app exit
                    // because in the end we are sinking the messages. Instead we close and wait
                    // and if the app doesn't exit in time we Kill it
                    foreach (Process pnotifier in Process.GetProcessesByName("dcnotifier"))
                    {
                        // Each notifier is handled on its own, and its pipe name carries its
                        // session id, e.g. session 2 gives "CloseNotifierPipe2".
                        string thisPid = pnotifier.Id.ToString();
                        string thisSessionId = pnotifier.SessionId.ToString();
                        log.Log(string.Format("ShutdownProcesses is attempting to shut down DCNotifier with PID ({0}) in session ({1})", thisPid, thisSessionId));

                        // There may be a problem for long runnning tasks if Quit message takes over 3000ms (3 sec) - what should we do then?
                        String strPipeName = "CloseNotifierPipe" + thisSessionId;
                        // Stays null when the constructor throws, which the check below treats the
                        // same as a failed connection.
                        NamedPipeClientStream pipeClient = null;
                        try
                        {
                            pipeClient = new NamedPipeClientStream(".", strPipeName, System.IO.Pipes.PipeDirection.Out, PipeOptions.None);
                            // Waits up to 3000 ms for the notifier's server end; a timeout throws,
                            // is logged, and leaves pipeClient unconnected. Nothing is written to
                            // the pipe, so only the connection itself reaches the notifier.
                            pipeClient.Connect(3000);
                        }
                        catch (Exception e)
                        {
                            log.Log(string.Format("We had trouble connecting to the Notifier's namedpipe ({0}).", strPipeName), e, null, true);
                        }

                        if (pipeClient != null && pipeClient.IsConnected)
                        {
                            try
                            {
                                // After connecting, the notifier gets three seconds to exit;
                                // Refresh drops cached process data before HasExited is checked,
                                // and a process still running is killed.
                                pnotifier.WaitForExit(3000);

                                pnotifier.Refresh();
                                if (!pnotifier.HasExited)
                                {
                                    pnotifier.Kill();
                                    log.Log("ShutdownProcesses ended up having to call Kill to remove DCNotifier");
                                }
                            }
                            catch (Exception e)
                            {
                                log.Log("We were able to create the namedpipe to the DCNotifier, but had trouble shutting down our old DCNotifier process.", e, null, true);
                            }
                        }
                        else
                        {
                            try
                            {
                                // Without a connection the notifier is killed at once, with no
                                // grace period.
                                log.Log("We were not able to create the namedpipe to the DCNotifier, so resorting to Kill");
                                pnotifier.Kill();
                            }
                            catch (Exception e)
                            {
                                log.Log("We were not able to create the namedpipe to the DCNotifier, but killing the DCNotifier process had an issue.", e, null, true);
                            }
                        }

                        // The pipe is closed only after the wait and the kill, so the connection
                        // stays open while the notifier shuts down.
                        if (pipeClient != null)
                        {
                            pipeClient.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Log("We had trouble shutting down our old DCNotifier process.", e, null, true);
                }

                // Runs after the notifier loop and outside its try, closing clients in all
                // sessions with failures logged as fatal.
                CloseClients(session.CustomActionData["LOG"], true);
            }
            return ActionResult.Success;
        }

        //
        // This function shuts down the Client (used by both ShutdownProcesses and CloseClientCustomAction)
        //
        private static void CloseClients(string logFileLocation, bool allSessions, bool isFailureFatal = true)
        {
            // Closes client processes found under two process names, either in all sessions or
            // only in the installer's own session. Each one gets CloseMainWindow, a three-second
            // wait, and then Kill if it is still running.
            using (MethodLogging log = new MethodLogging(logFileLocation, "CloseClients"))
            {
                try
                {
                    // Get the current and the old client processes, if they exist
                    Process[] dcclientprocess = Process.GetProcessesByName("zentevan");
                    // Both lookups are merged into one list, so each matching process is handled
                    // once per name that found it.
                    Process[] oldclientprocess = Process.GetProcessesByName("win");

                    List<Process> clientprocess = new List<Process>(dcclientprocess);
                    clientprocess.AddRange(oldclientprocess);

                    if (clientprocess.Count == 0)
                    {
                        log.Log("CloseClients didn't find any DCClient processes.");
                    }
                    else
                    {
                        foreach (Process client in clientprocess)
                        {
                            // if we should shut down all sessions or only this one
                            if (Process.GetCurrentProcess().SessionId == client.SessionId || allSessions)
                            {
                                // Per-process try, so one process that cannot be closed does not
                                // stop the loop over the rest.
                                try
                                {
                                    string thisPid = client.Id.ToString();
                                    string thisSessionId = client.SessionId.ToString();
                                    log.Log(string.Format("CloseClients is attempting to shut down DCClient with PID ({0}) in session ({1})", thisPid, thisSessionId));

                                    client.CloseMainWindow();
                                    client.WaitForExit(3000);

                                    client.Refresh();
                                    if (!client.HasExited)
                                    {
                                        client.Kill();
                                        log.Log("CloseClients ended up having to call Kill to remove DCClient");
                                    }
                                }
                                catch (System.ComponentModel.Win32Exception e)
                                {
                                    // for the initial close when this CA is not elevated.
                                    if (!isFailureFatal && e.NativeErrorCode == 5)
                                    {
                                        // Native error 5 is logged as a plain note only when
                                        // failures are not fatal, that is, in the immediate
                                        // CloseClientCustomAction.
                                        log.Log("We could not close DCClient process (will retry from elevated session)");
                                    }
                                    else
                                    {
                                        log.Log("We had trouble shutting down our old DCClient process.", e, null, isFailureFatal);
                                    }
                                }
                                catch (Exception e)
                                {
                                    log.Log("We had trouble shutting down our old DCClient process.", e, null, isFailureFatal);
                                }
                            }
                        } // foreach Process off all the ones found
                    } // client.Count != 0
                }
                catch (Exception e)
                {
                    log.Log("We had trouble shutting down our old DCClient process.", e, null, isFailureFatal);
                }
            }
        }

        [CustomAction]
        public static ActionResult CloseClientCustomAction(Session session)
        {
            // Immediate action that closes clients only in the current session and treats failures
            // as non-fatal; ShutdownProcesses later repeats the close for all sessions.
            using (MethodLogging log = new MethodLogging(session["MsiLogFileLocation"], "CloseClientCustomAction"))
            {
                CloseClients(session["MsiLogFileLocation"], false, false);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Cleans up the PostDeferredVariables in the deferred clean up after a successful install
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult CleanUpOnInstall(Session session)
        {
            // Deferred action kept so existing install sequences still find it; it only logs and
            // always returns Success.
            string logFileLocation = session.CustomActionData["LOG"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "CleanUpOnInstall"))
            {
                Dictionary<string, string> extraInfo = new Dictionary<string, string>();

                // this is left in place to not crash super old installations (10.3.0.33)
                log.Log("Skipping obsolete registry subkey PostDeferredVariables");
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Cleans up the PostDeferredVariables in the deferred clean up after a rollback. Which is different on a major upgrade in that
        /// the previous install is actually rolled back. 
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult CleanUpOnRollback(Session session)
        {
            // Deferred rollback cleanup: kills processes whose names start with either of two
            // prefixes, then, when both UpgradeFound and SameBuildFound are set, deletes the
            // registry subkey named by KEY and the install folder.
            string logFileLocation = session.CustomActionData["LOG"];
            string key = session.CustomActionData["KEY"];

            using (MethodLogging log = new MethodLogging(logFileLocation, "CleanUpOnRollback"))
            {
                Dictionary<string, string> logFiles = new Dictionary<string, string>();

                try
                {
                    if (PostDeferredVariablesHelper.ReadDeferredVariablesFromCustomActionData(logFileLocation, session.CustomActionData))
                    {

                        // Process names are compared with an invariant-culture prefix match that
                        // ignores case.
                        foreach (Process proc in Process.GetProcesses())
                        {
                            if (proc.ProcessName.StartsWith("DCNotifier", true, System.Globalization.CultureInfo.InvariantCulture) ||
                                proc.ProcessName.StartsWith("ZenteVan", true, System.Globalization.CultureInfo.InvariantCulture))
                            {
                                try
                                {
                                    log.Log(string.Format("Attempting to kill {0} (PID: {1}) during rollback", proc.ProcessName, proc.Id));
                                    proc.Kill();
                                    // Each killed process gets up to 60000 ms (one minute) to
                                    // exit; a process that cannot be killed is logged and the loop
                                    // goes on.
                                    proc.WaitForExit(60000);
                                }
                                catch (Exception e)
                                {
                                    log.Log(string.Format("Failed while attempting to kill {0} (PID: {1}) during rollback", proc.ProcessName, proc.Id), e, null, false);
                                }
                            }
                        }

                        // The registry and folder cleanup runs only when both values are
                        // non-empty; e.g. UpgradeFound "{old}" with SameBuildFound "" skips it.
                        if (string.IsNullOrEmpty(PostDeferredVariablesHelper.UpgradeFound) || string.IsNullOrEmpty(PostDeferredVariablesHelper.SameBuildFound))
                        {
                            // this is left in place to not crash super old installations (10.3.0.33)
                            log.Log("Skipping obsolete registry subkey PostDeferredVariables");
                        }
                        else
                        {
                            // the subkey named by CustomActionData["KEY"] is deleted from under SOFTWARE
                            string strPostDeferredVariablesFullPath = "SOFTWARE";
                            logFiles.Clear();
                            logFiles.Add("Registry Key", strPostDeferredVariablesFullPath);
                            log.Log(string.Format("Attempting to open registry at {0}", strPostDeferredVariablesFullPath));
                            // HKLM\SOFTWARE is opened writable, because DeleteSubKeyTree needs
                            // write access on the parent key.
                            RegistryKey rk = Registry.LocalMachine.OpenSubKey(strPostDeferredVariablesFullPath, true);
                            if (rk != null)
                            {
                                log.Log(string.Format("Attempting to delete registry subkey {0}", key));
                                // DeleteSubKeyTree throws ArgumentException when the subkey does
                                // not exist; the outer catch then logs it, and the install-folder
                                // delete below is skipped.
                                rk.DeleteSubKeyTree(key);
                                rk.Close();
                            }

                            // We want to clean up folders created else the original install will never attempt to be written to
                            if (Directory.Exists(session.CustomActionData["INSTALLDIR"]))
                            {
                                // The install folder is removed recursively with all of its
                                // contents.
                                Directory.Delete(session.CustomActionData["INSTALLDIR"], recursive: true);
                            }
                        }
                    }
                    else
                    {
                        log.Log("Unable to read the PostDeferredVariables");
                    }
                }
                catch (Exception e)
                {
                    log.Log("There was an error generated during the clean up at the end of a rollback.", e, logFiles, true);
                }
                // Rollback cleanup always reports Success, so its errors never change the
                // rollback's own result.
                return ActionResult.Success;
            }
        }
    }
}
