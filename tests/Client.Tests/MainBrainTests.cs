/*
 * Calls the page's methods on MainBrain directly and checks the actions it dispatches; each test
 * builds its own MainWindow over a service state file that some tests change first. Answers arrive
 * asynchronously and are checked through Page.WaitFor. A test that expects a second answer of a
 * type it has already seen records Page.Count first and passes it as since, so the older answer is
 * skipped. The named xUnit collection keeps these tests from running at the same time, which
 * matters because each window sets process-wide environment variables.
 */
using System;
using System.IO;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Messages;
using Xunit;

namespace Client.Tests
{
    /// <summary>The main window's jobs (A5-A22): the page calls MainBrain by name and reads what it is handed.</summary>
    [Collection("Protection service")]
    public class MainBrainTests
    {
        /// <summary>
        /// A catalog file entry numbered 6 under location 3. The restore and erase tests hand it in
        /// as the selected file, and the lookup of location 3 lists it by name.
        /// </summary>
        private const string Report = "{ 'locationNumber': 6, 'parentLocationNumber': 3, 'locationType': 'FilesystemFile', 'name': 'report.docx', 'fullPath': '/Users/me/Documents/report.docx' }";

        [Fact]
        public void SettingsAreShownAndSaved()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.GetSettings();
                // The default state gives a frequency of 60 before anything is saved.
                Assert.Equal(60, (int)window.Page.WaitFor(MessageType.SET_SETTINGS_AND_DEFAULTS)["data"]["frequency"]);

                window.Brain.SaveSettings("{ 'frequency': 120, 'startTime': '0', 'endTime': '24', 'useAllBandwidth': true }");
                Assert.True((bool)window.Page.WaitFor(MessageType.SET_SAVING_SETTINGS_RESULT)["data"]["success"]);

                // Without since, the first SET_SETTINGS_AND_DEFAULTS, the one with 60, is already
                // in the list and would be returned before the new answer arrives.
                int since = window.Page.Count;
                window.Brain.GetSettings();
                Assert.Equal(120, (int)window.Page.WaitFor(MessageType.SET_SETTINGS_AND_DEFAULTS, since)["data"]["frequency"]);
            }
        }

        [Fact]
        public void SettingsFallBackToTheirDefaultsWhileTheServiceIsDown()
        {
            using (MainWindow window = new MainWindow())
            {
                // The service is marked offline before the call, so the answer must come from
                // defaults: a 02:00 to 05:00 schedule.
                window.StopService();
                window.Brain.GetSettings();
                JToken settings = window.Page.WaitFor(MessageType.SET_SETTINGS_AND_DEFAULTS)["data"];
                Assert.Equal("02:00", (string)settings["scheduledStartTime"]);
                Assert.Equal("05:00", (string)settings["scheduledEndTime"]);
            }
        }

        [Fact]
        public void ProxyIsSavedAndShownAgain()
        {
            using (MainWindow window = new MainWindow())
            {
                // The user name is sent along, but only the server is checked when the proxy is
                // shown again.
                window.Brain.SaveProxy("{ 'type': 'Manual', 'server': 'http://proxy.example.test:8080', 'userName': 'me' }");
                Assert.Equal("Success", (string)window.Page.WaitFor(MessageType.SET_SAVE_PROXY_SETTINGS_RESULT)["data"]["result"]);

                // SetUiReady sends the proxy settings again, which shows the saved server was
                // kept.
                window.Brain.SetUiReady();
                Assert.Equal("http://proxy.example.test:8080", (string)window.Page.WaitFor(MessageType.SET_PROXY_SETTINGS)["data"]["server"]);
            }
        }

        [Fact]
        public void CategoryIsAddedValidatedAndDeleted()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.SetUiReady();
                // The first protection set must arrive before the category is changed.
                Assert.NotNull(window.Page.WaitFor(MessageType.SET_PROTECT_SET));

                window.Brain.UpdateCategory("{ 'categoryName': 'Spreadsheets', 'categoryId': '', 'isPersonalScopedCategory': true, 'type': 'Inclusion', 'isActive': true, 'extensions': ['.numbers'], 'locations': ['/Users/me/Sheets'] }");
                Assert.True((bool)window.Page.WaitFor(MessageType.SET_POLICY_SAVE_RESULT)["data"]["wasSuccessful"]);
                // With since 0 and a match, any protection set naming the new category counts,
                // whether it came before or after the save result.
                Assert.NotNull(window.Page.WaitFor(MessageType.SET_PROTECT_SET, 0, a => a.ToString().Contains("Spreadsheets")));

                // Worked example against the included /Users/me/Sheets: the same path with a
                // trailing slash is a full conflict, a folder inside it is partial, and
                // /Users/me/Music is neither.
                window.Brain.ValidateCategory("{ 'categoryName': 'Spreadsheets', 'type': 'Exclusion', 'locations': ['/Users/me/Sheets/', '/Users/me/Sheets/2026', '/Users/me/Music'] }");
                JToken conflicts = window.Page.WaitFor(MessageType.VALIDATE_CATEGORY)["data"];
                Assert.Equal(new[] { "/Users/me/Sheets/" }, conflicts["fullConflictLocations"].ToObject<string[]>());
                Assert.Equal(new[] { "/Users/me/Sheets/2026" }, conflicts["partialConflictLocations"].ToObject<string[]>());

                // Count is taken here so the check below reads the set sent after the delete, not
                // the earlier one that still holds the category.
                int since = window.Page.Count;
                window.Brain.DeleteCategory("{ 'categoryName': 'Spreadsheets' }");
                Assert.DoesNotContain("Spreadsheets", window.Page.WaitFor(MessageType.SET_PROTECT_SET, since).ToString());
            }
        }

        [Fact]
        public void ProtectionSetIsShownWithoutAnEnterprisePolicy()
        {
            // The enterprise policy is removed from the state, and the protection set must still
            // carry All Files.
            using (MainWindow window = new MainWindow(state => ((JObject)state["policies"]).Remove("EnterpriseBackup")))
            {
                window.Brain.SetUiReady();
                // The ?. turns a missing action into an assertion failure instead of a
                // NullReferenceException.
                Assert.Contains("All Files", window.Page.WaitFor(MessageType.SET_PROTECT_SET)?.ToString());
            }
        }

        [Fact]
        public void FolderIsChosenAndAllDrivesAreProtected()
        {
            using (MainWindow window = new MainWindow())
            {
                // Set before the call, because Page runs the folder callback at once with this
                // value.
                window.Page.ChosenFolder = "/Users/me/Music";
                // The category fields are handed back through the callback unchanged; only the
                // chosen folder is checked.
                window.Brain.SelectProtectLocation("{ 'categoryName': 'Documents', 'categoryExtensions': '.docx', 'isInclusionRule': true }");
                Assert.Equal("/Users/me/Music", (string)window.Page.WaitFor(MessageType.SELECT_FOLDER)["data"]["folderName"]);

                window.Brain.SetUiReady();
                Assert.NotNull(window.Page.WaitFor(MessageType.SET_PROTECT_SET));
                int since = window.Page.Count;
                window.Brain.ProtectAllDrivesForCategory("{ 'categoryName': 'Pictures', 'categoryExtensions': '.jpg', 'isInclusionRule': true }");
                // Only the Pictures inclusion set is checked. Its single location is the
                // %AllDrives% token rather than a folder.
                JToken pictures = window.Page.WaitFor(MessageType.SET_PROTECT_SET, since)["data"]["protectSets"]
                    .First(p => (string)p["categoryName"] == "Pictures" && (string)p["type"] == "Inclusion");
                Assert.Equal(new[] { "%AllDrives%" }, pictures["locations"].ToObject<string[]>());
            }
        }

        [Fact]
        public void BackUpNowForcesAScan()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.StartScan();
                // The test needs only the completion action to arrive.
                Assert.NotNull(window.Page.WaitFor(MessageType.COMPLETE_FORCED_SCAN));
            }
        }

        [Fact]
        public void BackupIsBrowsedAndSearched()
        {
            using (MainWindow window = new MainWindow())
            {
                // Location 3 holds report.docx but not old-notes.txt, and the search for budget
                // finds budget.xlsx only, so both views are filtered.
                window.Brain.InitiateRestorePathLookup("{ 'locationNumber': 3 }");
                string view = window.Page.WaitFor(MessageType.UPDATE_RESTORE_CURRENT_VIEW).ToString();
                Assert.Contains("report.docx", view);
                Assert.DoesNotContain("old-notes.txt", view);

                window.Brain.InitiateRestorePathSearch("{ 'searchText': 'budget' }");
                string found = window.Page.WaitFor(MessageType.UPDATE_RESTORE_SEARCH_VIEW).ToString();
                Assert.Contains("budget.xlsx", found);
                Assert.DoesNotContain("report.docx", found);
            }
        }

        [Fact]
        public void FileIsRestoredToAChosenFolder()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.InitiateConfirmRestorability();
                // With the default state, confirming restorability gives Restorable.
                Assert.Equal("Restorable", (string)window.Page.WaitFor(MessageType.CONFIRM_RESTORABILITY)["data"]["confirmationType"]);

                // The window's home exists, so it serves as the folder the browser returns.
                window.Page.ChosenFolder = window.Home;
                window.Brain.SelectRestoreLocation();
                Assert.Equal("FolderSelected", (string)window.Page.WaitFor(MessageType.SET_SELECT_RESTORE_FOLDER_RESULT)["data"]["resultType"]);

                window.Brain.CreateRestoreJob("{ 'catalogLocations': [" + Report + "], 'restoreLocation': '" + window.Home + "', 'restoreToOriginalLocation': false }");
                Assert.Equal("AllGood", (string)window.Page.WaitFor(MessageType.SET_RESTORE_JOB_CONFIRMATION)["data"]["confirmationType"]);

                window.Brain.StartRestore("{ 'confirmed': true }");
                // The end time must fall within the last minute, so an older last restore result
                // can't pass for this one.
                Assert.Equal("MainStatus_CurrentActivity_LastRestoreCompletedOn", (string)window.Page.WaitFor(MessageType.SET_LAST_RESTORE_RESULT,
                    0, a => a["data"]["lastRestoreEndTime"] != null && (DateTime)a["data"]["lastRestoreEndTime"] > DateTime.UtcNow.AddMinutes(-1))?["data"]["lastRestoreMessage"]);
            }
        }

        [Fact]
        public void RunningRestoreIsCancelled()
        {
            // A fresh job id ties the added activity to the current-activity fields below.
            string job = Guid.NewGuid().ToString();
            // Adds a started restore with one file done and one still pending, and marks it as the
            // job now restoring, so there is a running job to cancel.
            using (MainWindow window = new MainWindow(state =>
            {
                ((JArray)state["activities"]).Add(JObject.Parse("{ 'id': '" + job + "', 'kind': 'Restore', 'status': 'Started', 'startTimeUtc': '" + DateTime.UtcNow.ToString("o") + "', " +
                    "'files': [ { 'path': '/Users/me/Documents/report.docx', 'size': 24576, 'status': 'Successful' }, { 'path': '/Users/me/Documents/budget.xlsx', 'size': 8192 } ] }"));
                state["status"]["currentActivity"]["CurrentlyRestoringJobId"] = job;
                state["status"]["currentActivity"]["RestoringJobStatus"] = "Started";
            }))
            {
                window.Brain.CancelRestoreJob();
                // The same recent-end-time filter as in the restore test, here expecting the
                // cancelled message.
                Assert.Equal("MainStatus_CurrentActivity_LastRestoreCancelled", (string)window.Page.WaitFor(MessageType.SET_LAST_RESTORE_RESULT,
                    0, a => a["data"]["lastRestoreEndTime"] != null && (DateTime)a["data"]["lastRestoreEndTime"] > DateTime.UtcNow.AddMinutes(-1))?["data"]["lastRestoreMessage"]);
            }
        }

        [Fact]
        public void RestoreWithNothingSelectedIsRefused()
        {
            using (MainWindow window = new MainWindow())
            {
                // With no files selected, the job is refused with an Error confirmation.
                window.Brain.CreateRestoreJob("{ 'catalogLocations': [], 'restoreToOriginalLocation': true }");
                Assert.Equal("Error", (string)window.Page.WaitFor(MessageType.SET_RESTORE_JOB_CONFIRMATION)["data"]["confirmationType"]);
            }
        }

        [Fact]
        public void RestoreStartedWhileTheServiceIsDownIsRefused()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.CreateRestoreJob("{ 'catalogLocations': [" + Report + "], 'restoreLocation': '" + window.Home + "', 'restoreToOriginalLocation': false }");
                // The job is accepted while the service is up; only starting it is refused.
                Assert.Equal("AllGood", (string)window.Page.WaitFor(MessageType.SET_RESTORE_JOB_CONFIRMATION)["data"]["confirmationType"]);

                window.StopService();
                int since = window.Page.Count;
                window.Brain.StartRestore("{ 'confirmed': true }");
                // The filter skips the earlier AllGood confirmation and any answer before since,
                // so only the Error sent after the service stopped is read.
                Assert.Equal("RestoreTaskSummary_AREInitFailed_CannotRestoreErrorDialog", (string)window.Page.WaitFor(MessageType.SET_RESTORE_JOB_CONFIRMATION,
                    since, a => (string)a["data"]["confirmationType"] == "Error")?["data"]["errorMessage"]);
            }
        }

        [Fact]
        public void FileIssuesAreListedAndResolved()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.InitiateFileIssuesLookup("{ 'includeAllFiles': true }");
                // Single fails unless the default state holds exactly one issue.
                JToken issue = window.Page.WaitFor(MessageType.UPDATE_FILE_ISSUES)["data"]["files"].Single();
                Assert.Equal("/Users/me/Documents/locked.pages", (string)issue["filename"]);

                int since = window.Page.Count;
                // The issue number comes from the listing rather than being fixed, and -1 is
                // passed as the file location number.
                window.Brain.ResolveFileIssues("{ 'resolutionType': 'Ignore', 'filesWithIssues': [ { 'issueNumber': " + issue["issueNumber"] + ", 'fileLocationNumber': -1 } ] }");
                Assert.Empty(window.Page.WaitFor(MessageType.UPDATE_FILE_ISSUES, since)["data"]["files"]);
            }
        }

        [Fact]
        public void FileIssueErrorIsShownForTheFailedActionOnly()
        {
            // An extra issue that is not actionable is added next to the default one.
            using (MainWindow window = new MainWindow(state => ((JArray)state["fileIssues"]).Add(JObject.Parse("{ 'path': '/Users/me/Documents/held.key', 'category': 'FileInUse', 'actionable': false }"))))
            {
                window.Brain.InitiateFileIssuesLookup("{ 'includeAllFiles': true }");
                Assert.NotNull(window.Page.WaitFor(MessageType.UPDATE_FILE_ISSUES));

                int since = window.Page.Count;
                // Ignoring issue 2 must report that not all actions were performed. Ignoring issue
                // 1 next must give an empty message, so the error is set for each call rather than
                // carried over.
                window.Brain.ResolveFileIssues("{ 'resolutionType': 'Ignore', 'filesWithIssues': [ { 'issueNumber': 2, 'fileLocationNumber': -1 } ] }");
                Assert.Equal("ViewIssues_PerformActions_NotAllPerformed", (string)window.Page.WaitFor(MessageType.UPDATE_FILE_ISSUES, since)["data"]["errorMessage"]);

                since = window.Page.Count;
                window.Brain.ResolveFileIssues("{ 'resolutionType': 'Ignore', 'filesWithIssues': [ { 'issueNumber': 1, 'fileLocationNumber': -1 } ] }");
                Assert.Equal("", (string)window.Page.WaitFor(MessageType.UPDATE_FILE_ISSUES, since)["data"]["errorMessage"]);
            }
        }

        [Fact]
        public void FileIsErasedFromTheVault()
        {
            using (MainWindow window = new MainWindow())
            {
                // Erasing the one file is reported in three steps: submitted, progress of one out
                // of one, and erase still allowed.
                window.Brain.InitiateVaultErase("{ 'catalogLocations': [" + Report + "] }");
                Assert.Equal("JobSubmitted", (string)window.Page.WaitFor(MessageType.SET_START_VAULT_ERASE_RESULT)["data"]["resultType"]);
                JToken progress = window.Page.WaitFor(MessageType.UPDATE_VAULT_ERASE_STATUS)["data"];
                Assert.Equal(1, (int)progress["numberOfFilesErased"]);
                Assert.Equal(1, (int)progress["numberOfFilesToErase"]);
                Assert.True((bool)window.Page.WaitFor(MessageType.SET_ALLOW_VAULT_ERASE)["data"]["allowed"]);

                window.Brain.InitiateRestorePathLookup("{ 'locationNumber': 3 }");
                // The erased file is gone from its folder's listing.
                Assert.DoesNotContain("report.docx", window.Page.WaitFor(MessageType.UPDATE_RESTORE_CURRENT_VIEW).ToString());

                // A folder keeps its number after the erase.
                int since = window.Page.Count;
                window.Brain.InitiateRestorePathLookup("{ 'locationNumber': 7 }");
                Assert.Equal("/Users/me/Pictures", (string)window.Page.WaitFor(MessageType.UPDATE_RESTORE_CURRENT_VIEW, since)["data"]["parentLocation"]["fullPath"]);
            }
        }

        [Fact]
        public void RecentActivityIsListedWithDetails()
        {
            using (MainWindow window = new MainWindow())
            {
                // Called directly as if the service had reported new activity, which makes the
                // page receive its recent-activity list.
                window.Brain.OnNewActivity(LoggingContext.DefaultContext, ActivityType.All);
                // The id of the first processing set is fed back to ask for its details, which
                // must list report.docx.
                string backup = (string)window.Page.WaitFor(MessageType.UPDATE_RECENT_ACTIVITY)["data"]["processingSets"][0]["Id"];

                window.Brain.GetRecentActivityDetails("{ 'id': '" + backup + "', 'listType': 'ProcessingSet' }");
                JObject details = window.Page.WaitFor(MessageType.UPDATE_RECENT_ACTIVITY_DETAILS);
                Assert.True((bool)details["data"]["success"]);
                Assert.Contains("report.docx", details.ToString());
            }
        }

        [Fact]
        public void HomePageGetsItsFirstState()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.SetUiReady();
                // The match skips home states whose protection status is empty and waits for one
                // where it is set.
                JToken home = window.Page.WaitFor(MessageType.HOME_UPDATE_STATE, 0, a => (string)a["data"]["protection"]["status"] != string.Empty)["data"];
                Assert.Equal("MainStatus_VaultStatus_Online", (string)home["connection"]["status"]);
                Assert.StartsWith("MainStatus_ProtectionStatus", (string)home["protection"]["status"]);
                // In the default state, the backup statistics count 4 protected files.
                Assert.Equal(4, (int)window.Page.WaitFor(MessageType.UPDATE_BACKUP_STATS)["data"]["catalogSummary"]["numberOfFilesProtected"]);
                Assert.NotNull(window.Page.WaitFor(MessageType.UPDATE_SCAN_STATE));
                Assert.NotNull(window.Page.WaitFor(MessageType.UPDATE_PROCESSING_INFO));
            }
        }

        [Fact]
        public void LicensedDeviceShowsItsCurrentActivity()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.SetUiReady();
                Assert.Equal("Protecting", (string)window.Page.WaitFor(MessageType.SET_CURRENT_ACTIVITY)["data"]["currentActivity"]);
            }
        }

        [Fact]
        public void HybridPolicyAlertIsDismissedAndUpdateIsStarted()
        {
            // No self-managed setting: the hybrid policy alone decides.
            using (MainWindow window = new MainWindow(state =>
            {
                ((JArray)state["settings"]).First(s => (string)s["Name"] == "ModifiableSelfManagedPolicy").Remove();
                ((JArray)state["settings"]).Add(JObject.Parse("{ 'Name': 'ModifiableManagedPolicyMode', 'PolicyType': 'Software', 'BooleanRuntimeSetting': true, 'BooleanDefault': true }"));
            }))
            {
                // With the self-managed setting removed and the managed policy mode set to true,
                // the alerts sent after SetUiReady include the hybrid policy notification.
                window.Brain.SetUiReady();
                Assert.NotNull(window.Page.WaitFor(MessageType.SET_ALERTS_STATE, 0, a => a.ToString().Contains("MainStatus_Notification_HybridPolicy")));

                // Count is recorded so the alerts sent after the dismissal are read, not the ones
                // that raised the notification.
                int since = window.Page.Count;
                window.Brain.ExecuteAlertCommand("{ 'type': 'DismissHybridPolicyMessage' }");
                Assert.DoesNotContain("MainStatus_Notification_HybridPolicy", window.Page.WaitFor(MessageType.SET_ALERTS_STATE, since).ToString());

                window.Brain.ExecuteAlertCommand("{ 'type': 'UpdateClient' }");
                // UpdateClient is not a dispatched action but a call on the page's window.
                Assert.Contains("UpdateClient", window.Page.Calls);
            }
        }

        [Fact]
        public void AboutBoxShowsTheDeviceAndLicenceTerms()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.OpenAboutModal();
                Assert.NotNull(window.Page.WaitFor(MessageType.OPEN_ABOUT_MODAL));
                // The provisioning data carries the device id from the state and the licence terms
                // as RTF, and no licence error action may be sent.
                JToken provision = window.Page.WaitFor(MessageType.SET_DEVICE_PROVISION)["data"]["deviceHasBeenProvisioned"];
                Assert.Equal("6f9619ff-8b86-d011-b42d-00c04fc964ff", (string)provision["deviceId"]);
                Assert.StartsWith("{\\rtf1", (string)provision["viewLicenseTerms"]);
                Assert.DoesNotContain(window.Page.Actions, a => (string)a["type"] == MessageType.LICENSE_TERMS_ERROR.ToString());
            }
        }

        [Fact]
        public void WindowActionsReachTheWindow()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.OpenSupport();
                window.Brain.VisitWebsiteLink();
                window.Brain.ViewLicenseTermsOfServices();
                window.Brain.SetUnsupportedBrowser();
                window.Brain.CloseApp();
                // The order must match exactly. The support call carries its address, and
                // SetUnsupportedBrowser shows up as DontRequireCloseConfirmation.
                Assert.Equal(new[] { "OpenSupport https://www.zentevan.example/", "VisitWebsiteLink", "ViewLicenseTermsOfServices", "DontRequireCloseConfirmation", "CloseApp" }, window.Page.Calls);
            }
        }

        [Fact]
        public void FullDiskAccessGuidanceIsShownAndHidden()
        {
            using (MainWindow window = new MainWindow())
            {
                // Hiding is saved before the request, so the display parameters come back with
                // hideFdaInstructions set.
                window.Brain.SaveHideFdaInstructions("{ 'value': true }");
                window.Brain.RequestFdaDisplayParams();
                Assert.True((bool)window.Page.WaitFor(MessageType.SET_HIDE_FDA_INSTRUCTIONS)["data"]["hideFdaInstructions"]);
                Assert.False((bool)window.Page.WaitFor(MessageType.SET_FDA_APPLICABLE)["data"]["fdaApplicable"]);

                window.Brain.OpenFdaPreferences();
                // Opening preferences both dispatches a waiting action and calls the window.
                Assert.NotNull(window.Page.WaitFor(MessageType.SET_FDA_PREFERENCES_WAITING));
                Assert.Contains("OpenFdaPreferences", window.Page.Calls);
            }
        }

        [Fact]
        public void PageLogAndTimingsAreWritten()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Brain.LogMessage("{ 'level': 'Info', 'message': 'page says hello' }");
                window.Brain.LogTiming("home page shown");
                // The log is read straight after the calls, from Logs under the window's home.
                string log = File.ReadAllText(Path.Combine(window.Home, "Logs", "ZenteVan.log"));
                Assert.Contains("page says hello", log);
                Assert.Contains("home page shown", log);
            }
        }
    }
}
