// Stand-in for the maker's library Dalvabex.API (not this product's code): the backup catalog (backed-up folders and
// files with their versions), its queries, and the file issues with the actions on them.
using System;

namespace Dalvabex.API
{
	/// <summary>Kind of catalog location; Directory and FilesystemFolder are one kind.</summary>
	public enum LocationType
	{
		Undefined,
		FilesystemDrive,
		FilesystemFolder,
		Directory = FilesystemFolder,
		FilesystemFile,
		ScanFileWindowsFile,
	}

	public enum SortingField
	{
		Undefined,
	}

	/// <summary>A folder or file (version) in the catalog; times in seconds are Unix times.</summary>
	public class CatalogLocation
	{
		public CatalogLocation()
		{
		}

		public CatalogLocation(int locationNumber, int parentLocationNumber, LocationType locationType, string name, long fileSize,
			long fileAccessTimeSeconds, long fileModifyTimeSeconds, long fileChangeTimeSeconds, int processingFlags, int attemptNumber,
			DateTime lastBackupTimeUtc, DateTime removalTimeUtc, string fullPath)
		{
			LocationNumber = locationNumber;
			ParentLocationNumber = parentLocationNumber;
			LocationType = locationType;
			Name = name;
			FileSize = fileSize;
			FileModifyTimeSeconds = fileModifyTimeSeconds;
			AttemptNumber = attemptNumber;
			LastBackupTimeUtc = lastBackupTimeUtc;
			RemovalTimeUTC = removalTimeUtc;
			FullPath = fullPath;
		}

		public int LocationNumber { get; set; }
		public int ParentLocationNumber { get; set; }
		public LocationType LocationType { get; set; }
		public string Name { get; set; }
		public long FileSize { get; set; }
		public long FileModifyTimeSeconds { get; set; }
		public int AttemptNumber { get; set; }
		public DateTime LastBackupTimeUtc { get; set; }
		public DateTime RemovalTimeUTC { get; set; }
		public string FullPath { get; set; }

		public DateTime FileLastModifiedTimeUtc
		{
			get { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(FileModifyTimeSeconds); }
		}
	}

	/// <summary>Children of a location (or search hits) as of a point in time.</summary>
	public class CatalogLocationList
	{
		public CatalogLocation ParentLocation { get; set; }
		public CatalogLocation[] CatalogLocations { get; set; }
		public bool MoreFilesAreAvailable { get; set; }
	}

	/// <summary>Which versions count: those backed up at or before RestoreTimeUtc.</summary>
	public class PointInTimeRestore
	{
		public PointInTimeRestore(DateTime restoreTimeUtc, bool includeDeletedFiles, bool includeFirstInstanceAfterPointInTimeIfNoInstance)
		{
			RestoreTimeUtc = restoreTimeUtc;
			IncludeDeletedFiles = includeDeletedFiles;
			IncludeFirstInstanceAfterPointInTimeIfNoInstance = includeFirstInstanceAfterPointInTimeIfNoInstance;
		}

		public DateTime RestoreTimeUtc { get; set; }
		public bool IncludeDeletedFiles { get; set; }
		public bool IncludeFirstInstanceAfterPointInTimeIfNoInstance { get; set; }
	}

	public enum SpecificDateType
	{
		Specific,
	}

	/// <summary>A date offered for a point-in-time restore.</summary>
	public class PointInTimeRestoreDate
	{
		public PointInTimeRestoreDate(SpecificDateType dateType, DateTime dateUtc, bool includeDeletedFiles, bool includeFirstInstanceAfterPointInTimeIfNoInstance)
		{
			DateType = dateType;
			DateUtc = dateUtc;
			IncludeDeletedFiles = includeDeletedFiles;
			IncludeFirstInstanceAfterPointInTimeIfNoInstance = includeFirstInstanceAfterPointInTimeIfNoInstance;
		}

		public SpecificDateType DateType { get; set; }
		public DateTime DateUtc { get; set; }
		public bool IncludeDeletedFiles { get; set; }
		public bool IncludeFirstInstanceAfterPointInTimeIfNoInstance { get; set; }
	}

	/// <summary>Children of one location, from StartIndex, at most MaximumNumberOfFilesOrInstancesToReturn (0: no limit).</summary>
	public class CatalogLocationQuery
	{
		public CatalogLocationQuery(int locationNumber, LocationType locationType, SortingField sortingField,
			int maximumNumberOfFilesOrInstancesToReturn, int startIndex, bool includeRemovedFiles, PointInTimeRestore pointInTimeRestore)
		{
			LocationNumber = locationNumber;
			LocationType = locationType;
			SortingField = sortingField;
			MaximumNumberOfFilesOrInstancesToReturn = maximumNumberOfFilesOrInstancesToReturn;
			StartIndex = startIndex;
			IncludeRemovedFiles = includeRemovedFiles;
			PointInTimeRestore = pointInTimeRestore;
		}

		public int LocationNumber { get; set; }
		public LocationType LocationType { get; set; }
		public SortingField SortingField { get; set; }
		public int MaximumNumberOfFilesOrInstancesToReturn { get; set; }
		public int StartIndex { get; set; }
		public bool IncludeRemovedFiles { get; set; }
		public PointInTimeRestore PointInTimeRestore { get; set; }
	}

	/// <summary>Locations whose name contains SearchText, under SearchLocation (null: everywhere).</summary>
	public class CatalogSearchQuery
	{
		public CatalogSearchQuery(int maximumNumberOfFilesOrInstancesToReturn, bool includeRemovedFiles, string searchText,
			CatalogLocation searchLocation, PointInTimeRestore pointInTimeRestore)
		{
			MaximumNumberOfFilesOrInstancesToReturn = maximumNumberOfFilesOrInstancesToReturn;
			IncludeRemovedFiles = includeRemovedFiles;
			SearchText = searchText;
			SearchLocation = searchLocation;
			PointInTimeRestore = pointInTimeRestore;
		}

		public int MaximumNumberOfFilesOrInstancesToReturn { get; set; }
		public bool IncludeRemovedFiles { get; set; }
		public string SearchText { get; set; }
		public CatalogLocation SearchLocation { get; set; }
		public PointInTimeRestore PointInTimeRestore { get; set; }
	}

	public enum FileIssueCategory
	{
		Unknown,
		FileInUse,
	}

	/// <summary>A file on this device (FilePath is its folder).</summary>
	public class DeviceFile
	{
		public int LocationNumber { get; set; }
		public string FilePath { get; set; }
		public string Filename { get; set; }
	}

	public class FileIssue
	{
		public int IssueNumber { get; set; }
		public DeviceFile DeviceFile { get; set; }
		public FileIssueCategory FileIssueCategory { get; set; }
		public DateTime IssueTimeUtc { get; set; }
		public bool Actionable { get; set; }
	}

	/// <summary>Issues from StartIndex, at most MaximumNumberOfIssues, only the actionable ones if ActionableOnly.</summary>
	public class IssueListQuery
	{
		public IssueListQuery(int startIndex, int maximumNumberOfIssues, bool actionableOnly)
		{
			StartIndex = startIndex;
			MaximumNumberOfIssues = maximumNumberOfIssues;
			ActionableOnly = actionableOnly;
		}

		public int StartIndex { get; set; }
		public int MaximumNumberOfIssues { get; set; }
		public bool ActionableOnly { get; set; }
	}

	public class IssueListMessage
	{
		public FileIssue[] FileIssues { get; set; }
	}

	public enum FileIssueAction
	{
		UndefinedAction,
		Retry,
		Ignore,
	}

	public class FileIssueNumberAction
	{
		public FileIssueNumberAction(int issueNumber, int fileLocationNumber, FileIssueAction action)
		{
			IssueNumber = issueNumber;
			Action = action;
		}

		public int IssueNumber { get; set; }
		public FileIssueAction Action { get; set; }
	}

	public class FileIssueActionMessage
	{
		public FileIssueActionMessage(FileIssueNumberAction[] actions)
		{
			Actions = actions;
		}

		public FileIssueNumberAction[] Actions { get; set; }
	}

	/// <summary>What became of one requested issue action.</summary>
	public class IssueActionResult
	{
		public int IssueNumber { get; set; }
		public FileIssueAction Action { get; set; }
		public bool Performed { get; set; }

		public override string ToString()
		{
			return string.Format("Issue {0}: {1} {2}", IssueNumber, Action, Performed ? "performed" : "not performed");
		}
	}

	public class FileIssueActionResultMessage
	{
		public IssueActionResult[] ActionResults { get; set; }
		public bool ActionsPerformed { get; set; }
	}
}
