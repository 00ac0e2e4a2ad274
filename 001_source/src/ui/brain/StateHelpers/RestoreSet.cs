/*
 * Reads a restore request sent as JSON into an immutable set of restore options and the chosen
 * catalog locations. Parse reads the option flags, then builds a LocationSpaceSelection from the
 * catalog location list. Before that selection is built, files that sit inside a selected folder
 * or drive are dropped, and folders and drives are put before files. The caller also gets the
 * first surviving location and the count of survivors. Parse logs any failure instead of throwing,
 * so callers always get a RestoreSet back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;

using ui.brain.Helpers;

using Newtonsoft.Json.Linq;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Holds one restore request's options; only Parse can create an instance.
    /// </summary>
    public class RestoreSet
    {
        /// <summary>
        /// Property names read from the restore-set JSON; the location list is read separately,
        /// under the name catalogLocations.
        /// </summary>
        private const String RESTORE_TIME_UTC = "restoreTimeUtc";
        private const String INCLUDE_DELETED_FILES = "includeDeletedFiles";
        private const String INCLUDE_FIRST_INSTANCE_AFTER_TIME = "includeFirstInstanceAfterTime";
        private const String RENAME_FILES = "renameFiles";
        private const String RESTORE_LOCATION = "restoreLocation";
        private const String RESTORE_TO_ORIGINAL_LOCATION = "restoreToOriginalLocation";

        /// <summary>
        /// Set once in the constructor, so every parsed set gets a fresh Guid.
        /// </summary>
        public Guid Id { get; private set; }
        public DateTime RestoreTimeUtc { get; private set; }
        public Boolean IncludeDeletedFiles { get; private set; }
        public Boolean IncludeFirstInstanceAfterTime { get; private set; }
        public Boolean RenameFiles { get; private set; }
        public Boolean RestoreToOriginalLocation { get; private set; }
        public String RestoreLocation { get; private set; }
        public LocationSpaceSelection LocationSpaceSelection { get; private set; }

        /// <summary>
        /// Parse does not fill this; the caller sets it after parsing, from the first selected
        /// location.
        /// </summary>
        public String FullPath { get; set; }

        private RestoreSet()
        {
            this.Id = Guid.NewGuid();
        }

        /// <summary>
        /// Fills the options first and the location selection last, so a failure in the location
        /// step still leaves the options set. If parsing fails before the location step runs,
        /// catalogLocationCount stays -1 and catalogLocation stays null.
        /// </summary>
        public static RestoreSet Parse(LoggingContext loggingContext, JObject restoreSetJson, out CatalogLocation catalogLocation, out int catalogLocationCount)
        {
            RestoreSet restoreSetInfo = new RestoreSet();
            catalogLocationCount = -1;
            catalogLocation = null;

            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreSet.GetLatestSelection"))
            {
                try
                {
                    // Each JsonParser call gets a fallback value: the current UTC time for the
                    // restore time, and false for every flag except RenameFiles.
                    restoreSetInfo.RestoreTimeUtc = JsonParser.GetDateTime(restoreSetJson, RESTORE_TIME_UTC, DateTime.UtcNow);
                    restoreSetInfo.IncludeDeletedFiles = JsonParser.GetBoolean(restoreSetJson, INCLUDE_DELETED_FILES, false);
                    restoreSetInfo.IncludeFirstInstanceAfterTime = JsonParser.GetBoolean(restoreSetJson, INCLUDE_FIRST_INSTANCE_AFTER_TIME, false);
                    // RenameFiles is the only flag whose fallback is true.
                    restoreSetInfo.RenameFiles = JsonParser.GetBoolean(restoreSetJson, RENAME_FILES, true);
                    restoreSetInfo.RestoreLocation = JsonParser.GetString(restoreSetJson, RESTORE_LOCATION, String.Empty);
                    restoreSetInfo.RestoreToOriginalLocation = JsonParser.GetBoolean(restoreSetJson, RESTORE_TO_ORIGINAL_LOCATION, false);

                    try
                    {
                        // Passes the out parameters straight through, so the caller gets the first
                        // filtered location and the filtered count.
                        restoreSetInfo.LocationSpaceSelection = GetLocationSpaceSelectionFromJson(loggingContext, restoreSetJson, out catalogLocation, out catalogLocationCount);
                    }
                    catch
                    {
                        //
                        // Recover in case there was an error parsing this value. Dumping the rest of the catalog location detail isn't a big deal.
                        //
                        restoreSetInfo.LocationSpaceSelection = new LocationSpaceSelection();
                        // The rethrow reaches the outer catch, which only logs, so the caller
                        // receives an empty selection object rather than a null one.
                        throw;
                    }
                }
                catch (Exception e)
                {
                    // The exception is swallowed; any property not yet read keeps its type
                    // default, such as a default DateTime or an empty string.
                    mLog.LogException(LogLevel.ERROR, "Exception getting the latest selection from the catalog browser.", e);
                }
            }

            return restoreSetInfo;
        }

        /// <summary>
        /// Turns the filtered catalog locations into one LocationSelection each, in the same order.
        /// It also reports the first location and the count through the out parameters.
        /// </summary>
        public static LocationSpaceSelection GetLocationSpaceSelectionFromJson(LoggingContext loggingContext, JObject restoreSetJson, out CatalogLocation firstCatalogLocation, out int catalogLocationCount)
        {
            LocationSpaceSelection locationSpaceSelection = new LocationSpaceSelection(); ;
            // Folders and drives come before files here, so the first location is a folder or
            // drive whenever one was selected.
            List<CatalogLocation> catalogLocations = GetSelectedCatalogLocationsExcludingFileInIncludedFolders(loggingContext, restoreSetJson);

            firstCatalogLocation = null;
            // The count is taken after filtering, so files inside selected folders are not
            // counted.
            catalogLocationCount = catalogLocations.Count;
            if (catalogLocationCount > 0)
            {
                firstCatalogLocation = catalogLocations[0];
            }

            // When nothing survives filtering, RootLocations stays null rather than an empty
            // array; HandleCreateRestoreJob checks for that null.
            LocationSelection[] locationSelections = null;
            if (catalogLocationCount > 0)
            {
                locationSelections = new LocationSelection[catalogLocationCount];
                int index = 0;
                foreach (CatalogLocation catalogLocation in catalogLocations)
                {
                    locationSelections[index] = new LocationSelection(catalogLocation.LocationNumber, catalogLocation.LocationType, true);
                    // Drives and folders carry their Name as the alternate-location postfix; file
                    // entries get no postfix.
                    if (catalogLocation.LocationType == LocationType.FilesystemDrive) locationSelections[index].AlternateLocationPostFix = catalogLocation.Name;
                    if (catalogLocation.LocationType == LocationType.FilesystemFolder) locationSelections[index].AlternateLocationPostFix = catalogLocation.Name;
                    index++;
                }
            }
            locationSpaceSelection.RootLocations = locationSelections;

            return locationSpaceSelection;
        }

        /// <summary>
        /// Returns the selected drives and folders, followed by the selected files that are not
        /// inside any of them. The list stays empty if anything throws, because it is only filled
        /// at the very end.
        /// </summary>
        private static List<CatalogLocation> GetSelectedCatalogLocationsExcludingFileInIncludedFolders(LoggingContext loggingContext, JObject restoreSet)
        {
            using (MethodLogging mLog = new MethodLogging(loggingContext, "RestoreSet.GetSelectedCatalogLocationsExcludingFileInIncludedFolders"))
            {
                List<CatalogLocation> catalogLocationExcludingFilesInIncludedFolders = new List<CatalogLocation>();

                try
                {
                    //
                    // Get all selected CatalogLocations. 
                    //
                    List<CatalogLocation> selectedCatalogLocations = JsonParser.GetCatalogLocations(restoreSet, "catalogLocations");

                    //
                    // Split selected CatalogLocations into files and folders.
                    //
                    List<CatalogLocation> rootLocationCatalogLocations = new List<CatalogLocation>();
                    List<CatalogLocation> filesystemCatalogLocations = new List<CatalogLocation>();

                    // Locations of any type other than drive, folder or file are dropped here.
                    foreach (CatalogLocation selectedCatalogLocation in selectedCatalogLocations)
                    {
                        if (selectedCatalogLocation.LocationType == LocationType.FilesystemFolder || selectedCatalogLocation.LocationType == LocationType.FilesystemDrive) rootLocationCatalogLocations.Add(selectedCatalogLocation);
                        else if (selectedCatalogLocation.LocationType == LocationType.FilesystemFile) filesystemCatalogLocations.Add(selectedCatalogLocation);
                    }

                    //
                    // Remove all files that start with the folders listed. 
                    // Since this may include streams, and we would only abort processing the first file that we found
                    // we would be unable to find a file that started with folders that we find later. Thus we traverse
                    // a by-index list from the end to the beginning so that we can remove all files that start with the
                    // folders list.
                    //
                    for (int index = filesystemCatalogLocations.Count - 1; index >= 0; index--)
                    {
                        CatalogLocation filesystemCatalogLocation = filesystemCatalogLocations[index];

                        foreach (CatalogLocation folder in rootLocationCatalogLocations)
                        {
                            // The folder prefix is FullPath joined with Name, plus a trailing
                            // separator. For example, FullPath "C:\Users" and Name "docs" give
                            // "C:\Users\docs\", so "C:\Users\docs\a.txt" matches and
                            // "C:\Users\docs2\a.txt" does not. The comparison is case-sensitive.
                            if (filesystemCatalogLocation.FullPath.StartsWith(System.IO.Path.Combine(folder.FullPath, folder.Name) + System.IO.Path.DirectorySeparatorChar))
                            {
                                // Walking backwards means RemoveAt only shifts entries that have
                                // already been checked.
                                filesystemCatalogLocations.RemoveAt(index);
                                // One matching folder is enough to drop the file.
                                break;
                            }
                        }
                    }

                    //
                    // Put the list back in order (folders followed by files).
                    //
                    catalogLocationExcludingFilesInIncludedFolders.AddRange(rootLocationCatalogLocations);
                    // Files follow folders, which is what makes the first location a folder or
                    // drive when any exists.
                    catalogLocationExcludingFilesInIncludedFolders.AddRange(filesystemCatalogLocations);
                }
                catch (Exception e)
                {
                    // The error is logged and an empty list is returned.
                    mLog.LogException(LogLevel.ERROR, "Exception getting the latest CatalogLocations selected in the catalog browser.", e);
                }

                return catalogLocationExcludingFilesInIncludedFolders;
            }
        }
    }
}
