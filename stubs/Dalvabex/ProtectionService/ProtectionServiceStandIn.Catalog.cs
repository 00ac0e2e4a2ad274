// Stand-in for the maker's protection service (a separate program), not this product's code: the catalog of
// backed-up folders and files with their versions, and the file issues. Folders come from the files' paths; location
// numbers follow the catalog's sorted paths as they first appear (1, 2, ...; 0 or less asks for the top), and a path
// keeps its number.
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvabex.API;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public partial class ProtectionServiceStandIn
    {
        private class CatalogEntry
        {
            public int Number;
            public int ParentNumber;
            public string Path;
            public string Name;
            public bool IsFolder;
            public JObject File;
        }

        private static string ParentPath(string path)
        {
            int slash = path.TrimEnd('/').LastIndexOf('/');
            return slash <= 0 ? "/" : path.Substring(0, slash);
        }

        private readonly Dictionary<string, int> _locationNumbers = new Dictionary<string, int>();

        /// <summary>The catalog's folders and files, numbered.</summary>
        private List<CatalogEntry> CatalogEntries()
        {
            Dictionary<string, JObject> files = (_state["catalog"] as JArray ?? new JArray()).OfType<JObject>()
                .GroupBy(f => (string)f["path"]).ToDictionary(g => g.Key, g => g.First());
            SortedSet<string> paths = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string file in files.Keys)
            {
                paths.Add(file);
                for (string folder = ParentPath(file); folder != "/"; folder = ParentPath(folder))
                {
                    paths.Add(folder);
                }
            }
            List<CatalogEntry> entries = new List<CatalogEntry>();
            foreach (string path in paths.Where(p => !_locationNumbers.ContainsKey(p)))
            {
                _locationNumbers[path] = _locationNumbers.Count + 1;
            }
            foreach (string path in paths)
            {
                int parent;
                _locationNumbers.TryGetValue(ParentPath(path), out parent);
                entries.Add(new CatalogEntry
                {
                    Number = _locationNumbers[path],
                    ParentNumber = parent,
                    Path = path,
                    Name = path.Substring(path.LastIndexOf('/') + 1),
                    IsFolder = !files.ContainsKey(path),
                    File = files.ContainsKey(path) ? files[path] : null
                });
            }
            return entries;
        }

        /// <summary>The version of a file that a point in time shows, or null when the file had none then.</summary>
        private static JObject VersionAt(CatalogEntry entry, PointInTimeRestore pointInTime)
        {
            DateTime time = pointInTime == null ? DateTime.MaxValue : pointInTime.RestoreTimeUtc;
            DateTime? removed = (DateTime?)entry.File["removedTimeUtc"];
            if (removed.HasValue && removed.Value <= time && (pointInTime == null || !pointInTime.IncludeDeletedFiles))
            {
                return null;
            }
            List<JObject> versions = (entry.File["versions"] as JArray ?? new JArray()).OfType<JObject>().OrderBy(v => (DateTime)v["backupTimeUtc"]).ToList();
            JObject version = versions.LastOrDefault(v => (DateTime)v["backupTimeUtc"] <= time);
            if (version == null && pointInTime != null && pointInTime.IncludeFirstInstanceAfterPointInTimeIfNoInstance)
            {
                version = versions.FirstOrDefault();
            }
            return version;
        }

        private CatalogLocation ToCatalogLocation(CatalogEntry entry, List<CatalogEntry> entries, PointInTimeRestore pointInTime)
        {
            CatalogLocation location = new CatalogLocation
            {
                LocationNumber = entry.Number,
                ParentLocationNumber = entry.ParentNumber,
                Name = entry.Name,
                FullPath = entry.Path,
                LocationType = entry.IsFolder ? LocationType.Directory : LocationType.FilesystemFile
            };
            if (entry.IsFolder)
            {
                return entries.Any(e => e.ParentNumber == entry.Number && (e.IsFolder || VersionAt(e, pointInTime) != null)) ? location : null;
            }
            JObject version = VersionAt(entry, pointInTime);
            if (version == null)
            {
                return null;
            }
            location.FileSize = (long?)version["size"] ?? 0;
            location.LastBackupTimeUtc = (DateTime)version["backupTimeUtc"];
            location.FileModifyTimeSeconds = (long)(((DateTime?)version["modifiedTimeUtc"] ?? location.LastBackupTimeUtc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            location.RemovalTimeUTC = (DateTime?)entry.File["removedTimeUtc"] ?? DateTime.MinValue;
            return location;
        }

        private CatalogLocationList LoadCatalogLocationChildren(CatalogLocationQuery query)
        {
            List<CatalogEntry> entries = CatalogEntries();
            CatalogEntry parent = entries.FirstOrDefault(e => e.Number == query.LocationNumber);
            int parentNumber = parent == null ? 0 : parent.Number;
            List<CatalogLocation> children = entries.Where(e => e.ParentNumber == parentNumber)
                .Select(e => ToCatalogLocation(e, entries, query.PointInTimeRestore)).Where(l => l != null).ToList();
            return CatalogList(children, query.MaximumNumberOfFilesOrInstancesToReturn, parent == null ? null : ToCatalogLocation(parent, entries, null));
        }

        private CatalogLocationList SearchCatalog(CatalogSearchQuery query)
        {
            List<CatalogEntry> entries = CatalogEntries();
            string under = query.SearchLocation == null || string.IsNullOrEmpty(query.SearchLocation.FullPath) ? "/" : query.SearchLocation.FullPath.TrimEnd('/') + "/";
            List<CatalogLocation> found = entries
                .Where(e => (under == "/" || e.Path.StartsWith(under, StringComparison.Ordinal)) && e.Name.IndexOf(query.SearchText ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(e => ToCatalogLocation(e, entries, query.PointInTimeRestore)).Where(l => l != null).ToList();
            return CatalogList(found, query.MaximumNumberOfFilesOrInstancesToReturn, query.SearchLocation);
        }

        private static CatalogLocationList CatalogList(List<CatalogLocation> locations, int maximum, CatalogLocation parent)
        {
            bool more = maximum > 0 && locations.Count > maximum;
            return new CatalogLocationList
            {
                CatalogLocations = (more ? locations.Take(maximum) : locations).ToArray(),
                ParentLocation = parent,
                MoreFilesAreAvailable = more
            };
        }

        private JArray FileIssueEntries()
        {
            if (!(_state["fileIssues"] is JArray))
            {
                _state["fileIssues"] = new JArray();
            }
            return (JArray)_state["fileIssues"];
        }

        private IssueListMessage GetFileIssueList(IssueListQuery query)
        {
            List<CatalogEntry> entries = CatalogEntries();
            List<FileIssue> issues = FileIssueEntries().OfType<JObject>()
                .Where(issue => !query.ActionableOnly || ((bool?)issue["actionable"] ?? true))
                .Select(issue => new FileIssue
                {
                    IssueNumber = (int)issue["issueNumber"],
                    DeviceFile = new DeviceFile
                    {
                        LocationNumber = entries.Where(e => e.Path == (string)issue["path"]).Select(e => e.Number).FirstOrDefault(),
                        FilePath = ParentPath((string)issue["path"]),
                        Filename = ((string)issue["path"]).Substring(((string)issue["path"]).LastIndexOf('/') + 1)
                    },
                    FileIssueCategory = issue["category"]?.ToObject<FileIssueCategory>() ?? FileIssueCategory.Unknown,
                    IssueTimeUtc = (DateTime?)issue["issueTimeUtc"] ?? DateTime.MinValue,
                    Actionable = (bool?)issue["actionable"] ?? true
                }).ToList();
            int count = query.MaximumNumberOfIssues > 0 ? query.MaximumNumberOfIssues : issues.Count;
            return new IssueListMessage { FileIssues = issues.Skip(query.StartIndex).Take(count).ToArray() };
        }

        /// <summary>Resolves the issues acted on: each actionable one named by its number leaves the list.</summary>
        private FileIssueActionResultMessage PerformIssueActions(FileIssueActionMessage message)
        {
            JArray issues = FileIssueEntries();
            List<IssueActionResult> results = new List<IssueActionResult>();
            foreach (FileIssueNumberAction action in message.Actions ?? new FileIssueNumberAction[0])
            {
                JObject issue = issues.OfType<JObject>().FirstOrDefault(i => (int)i["issueNumber"] == action.IssueNumber);
                bool performed = issue != null && ((bool?)issue["actionable"] ?? true) && action.Action != FileIssueAction.UndefinedAction;
                if (performed)
                {
                    issue.Remove();
                }
                results.Add(new IssueActionResult { IssueNumber = action.IssueNumber, Action = action.Action, Performed = performed });
            }
            if (results.Any(r => r.Performed))
            {
                SetStatus("status.issueSummary", new JObject { { "NumberOfActionableIssues", issues.Count(i => (bool?)i["actionable"] ?? true) } });
            }
            return new FileIssueActionResultMessage { ActionResults = results.ToArray(), ActionsPerformed = results.All(r => r.Performed) };
        }
    }
}
