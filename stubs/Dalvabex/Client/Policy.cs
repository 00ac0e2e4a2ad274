// Stand-in for the maker's libraries Dalvabex.Client.Infrastructure.Policy and .Policy.Helpers (not this product's
// code): the backup policy document (XmlSerializer-compatible) and the rule model built from it: file categories,
// per-location rule specifications and their file specifications, and back again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Dalvabex.Client.Infrastructure.Policy.Helpers;
using Dalvabex.Common.Infrastructure;

namespace Dalvabex.Client.Infrastructure.Policy
{
	/// <summary>A backup policy document: file categories and, per scope, the locations with their category rules.</summary>
	[XmlRoot("BackupPolicy")]
	public class BackupPolicy
	{
		[XmlArray("WellKnownCategories"), XmlArrayItem("Category")]
		public List<WellKnownCategory> WellKnownCategories { get; set; } = new List<WellKnownCategory>();

		[XmlArray("DisabledWellKnownCategories"), XmlArrayItem("Disabled")]
		public List<DisabledWellKnownCategories> DisabledWellKnownCategories { get; set; } = new List<DisabledWellKnownCategories>();

		[XmlArray("Policies"), XmlArrayItem("Scope")]
		public List<ScopePolicy> Policies { get; set; } = new List<ScopePolicy>();
	}

	/// <summary>A named set of file extensions (no extension: all files).</summary>
	public class WellKnownCategory
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public Guid Id { get; set; }

		[XmlAttribute]
		public string Scope { get; set; }

		[XmlArray("Extensions"), XmlArrayItem("Extension")]
		public List<string> Extensions { get; set; } = new List<string>();
	}

	/// <summary>Categories that the enterprise policy switches off.</summary>
	public class DisabledWellKnownCategories
	{
		[XmlElement("Category")]
		public List<CategoryName> Categories { get; set; } = new List<CategoryName>();
	}

	public class CategoryName
	{
		[XmlAttribute]
		public string Name { get; set; }
	}

	public class ScopePolicy
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlArray("Locations"), XmlArrayItem("Location")]
		public List<Location> Locations { get; set; } = new List<Location>();
	}

	public class Location
	{
		public DirectoryPath DirectoryPath { get; set; }

		[XmlArray("CategoryRules"), XmlArrayItem("Category")]
		public List<CategoryReference> CatetoryRules { get; set; } = new List<CategoryReference>();
	}

	public class DirectoryPath
	{
		[XmlAttribute]
		public string Path { get; set; }
	}

	/// <summary>A category's rule at a location: back up (Include) or not, and whether the user may override it.</summary>
	public class CategoryReference
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public bool Enabled { get; set; } = true;

		public CategoryRule BackupRule { get; set; }

		public CategoryRule EncryptRule { get; set; }
	}

	public class CategoryRule
	{
		[XmlAttribute]
		public bool Include { get; set; }

		[XmlAttribute]
		public bool AllowOverride { get; set; }
	}

	/// <summary>File categories by name (names compare without case).</summary>
	public class FileCategories
	{
		private readonly Dictionary<string, FileCategory> _categories = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);

		private FileCategories()
		{
		}

		/// <summary>Categories of a policy; those of a non-personal (enterprise) policy are the well-known ones.</summary>
		public FileCategories(IEnumerable<WellKnownCategory> wellKnownCategories, bool fromPersonalPolicy)
		{
			if (wellKnownCategories == null)
			{
				return;
			}
			foreach (WellKnownCategory category in wellKnownCategories.Where(c => c != null && !string.IsNullOrEmpty(c.Name)))
			{
				ReplaceOrAddAFileCategory(new FileCategory
				{
					CategoryName = category.Name,
					CategoryId = category.Id,
					Scope = category.Scope,
					FromPersonalPolicy = fromPersonalPolicy,
					Extensions = new List<string>(category.Extensions ?? new List<string>()),
				});
				if (!fromPersonalPolicy)
				{
					BackupPolicyConfiguration.RegisterWellKnownCategory(category.Name);
				}
			}
		}

		public IEnumerable<FileCategory> CategoryValues
		{
			get { return _categories.Values.ToList(); }
		}

		public IEnumerable<FileCategory> SortedCategoriesByDisplayName
		{
			get { return _categories.Values.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList(); }
		}

		public FileCategory GetFileCategory(string categoryName)
		{
			FileCategory category;
			return categoryName != null && _categories.TryGetValue(categoryName, out category) ? category : null;
		}

		public void AddAFileCategory(FileCategory fileCategory)
		{
			if (!_categories.ContainsKey(fileCategory.CategoryName))
			{
				_categories.Add(fileCategory.CategoryName, fileCategory);
			}
		}

		public void ReplaceOrAddAFileCategory(FileCategory fileCategory)
		{
			_categories[fileCategory.CategoryName] = fileCategory;
		}

		public void RemoveAFileCategory(FileCategory fileCategory)
		{
			_categories.Remove(fileCategory.CategoryName);
		}

		/// <summary>Adds the other categories; one of the same name replaces this one.</summary>
		public void CombineCategories(FileCategories other)
		{
			if (other == null)
			{
				return;
			}
			foreach (FileCategory category in other.CategoryValues)
			{
				ReplaceOrAddAFileCategory(category);
			}
		}

		internal FileCategories Clone()
		{
			var copy = new FileCategories();
			foreach (FileCategory category in _categories.Values)
			{
				copy._categories.Add(category.CategoryName, category.Clone());
			}
			return copy;
		}
	}

	public enum FileSpecTypes
	{
		WellKnownSelector,
	}

	public enum BackupRules
	{
		Include,
		Exclude,
	}

	public enum EncryptRules
	{
		Include,
		Exclude,
	}

	/// <summary>The rule for one file selector (a category name) at a location.</summary>
	public class FileSpecification
	{
		public string FileSpec { get; set; }
		public FileSpecTypes FileSpecType { get; set; }
		public BackupRules BackupRule { get; set; }
		public EncryptRules EncryptRule { get; set; }
		public bool RuleEnabled { get; set; }
		public bool RuleChanged { get; set; }
		public bool RulePendingRemoval { get; set; }

		internal FileSpecification Clone()
		{
			return (FileSpecification)MemberwiseClone();
		}
	}

	/// <summary>The rules of one location.</summary>
	public class RuleSpecification
	{
		public RuleSpecification(string location)
		{
			Location = location;
		}

		public string Location { get; private set; }
		public IList<FileSpecification> FileSpecifications { get; private set; } = new List<FileSpecification>();

		/// <summary>Finds the specification of <paramref name="fileSelector"/>; creates it (marked changed) if asked.</summary>
		public bool GetFileSpecForFileSelector(string fileSelector, bool createIfMissing, out FileSpecification fileSpecification)
		{
			fileSpecification = FileSpecifications.FirstOrDefault(f => string.Equals(f.FileSpec, fileSelector, StringComparison.OrdinalIgnoreCase));
			if (fileSpecification == null && createIfMissing)
			{
				fileSpecification = new FileSpecification { FileSpec = fileSelector, FileSpecType = FileSpecTypes.WellKnownSelector, RuleEnabled = true, RuleChanged = true };
				FileSpecifications.Add(fileSpecification);
			}
			return fileSpecification != null;
		}

		internal RuleSpecification Clone()
		{
			var copy = new RuleSpecification(Location);
			foreach (FileSpecification fileSpecification in FileSpecifications)
			{
				copy.FileSpecifications.Add(fileSpecification.Clone());
			}
			return copy;
		}
	}

	/// <summary>The rule model of a (personal) backup policy over the combined file categories.</summary>
	public class ProtectionRules : ICloneable
	{
		private ProtectionRules()
		{
		}

		public ProtectionRules(LoggingContext loggingContext, BackupPolicy backupPolicy, FileCategories fileCategories)
		{
			using (var methodLogging = new MethodLogging(loggingContext, "ProtectionRules.ProtectionRules"))
			{
				CombinedFileCategories = fileCategories;
				if (backupPolicy == null || backupPolicy.Policies == null)
				{
					return;
				}
				foreach (ScopePolicy scope in backupPolicy.Policies.Where(s => s != null && s.Locations != null))
				{
					foreach (Location location in scope.Locations.Where(l => l != null && l.DirectoryPath != null && l.CatetoryRules != null))
					{
						RuleSpecification ruleSpecification;
						GetRuleSpecForLocation(location.DirectoryPath.Path, true, out ruleSpecification);
						foreach (CategoryReference rule in location.CatetoryRules.Where(r => r != null))
						{
							FileSpecification fileSpecification;
							ruleSpecification.GetFileSpecForFileSelector(rule.Name, true, out fileSpecification);
							fileSpecification.BackupRule = rule.BackupRule == null || rule.BackupRule.Include ? BackupRules.Include : BackupRules.Exclude;
							fileSpecification.EncryptRule = rule.EncryptRule == null || rule.EncryptRule.Include ? EncryptRules.Include : EncryptRules.Exclude;
							fileSpecification.RuleEnabled = rule.Enabled;
							fileSpecification.RuleChanged = false;
						}
					}
				}
				methodLogging.Log(LogLevel.Debug, "Rules read", LocationRuleSpecifications.Count + " locations");
			}
		}

		public FileCategories CombinedFileCategories { get; private set; }
		public IList<RuleSpecification> LocationRuleSpecifications { get; private set; } = new List<RuleSpecification>();

		/// <summary>Finds the rules of <paramref name="location"/> (paths compare without case); creates them if asked.</summary>
		public bool GetRuleSpecForLocation(string location, bool createIfMissing, out RuleSpecification ruleSpecification)
		{
			ruleSpecification = LocationRuleSpecifications.FirstOrDefault(r => string.Equals(r.Location, location, StringComparison.OrdinalIgnoreCase));
			if (ruleSpecification == null && createIfMissing)
			{
				ruleSpecification = new RuleSpecification(location);
				LocationRuleSpecifications.Add(ruleSpecification);
			}
			return ruleSpecification != null;
		}

		/// <summary>
		/// Locations where the category is included (if <paramref name="included"/>) or excluded (if <paramref name="excluded"/>);
		/// <paramref name="isActive"/> tells whether any of those rules is enabled.
		/// </summary>
		public IList<string> GetLocationsForSpecificCategory(string categoryName, bool included, bool excluded, out bool isActive)
		{
			isActive = false;
			var locations = new List<string>();
			foreach (RuleSpecification ruleSpecification in LocationRuleSpecifications)
			{
				foreach (FileSpecification fileSpecification in ruleSpecification.FileSpecifications)
				{
					if (fileSpecification.RulePendingRemoval || !string.Equals(fileSpecification.FileSpec, categoryName, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					if ((included && fileSpecification.BackupRule == BackupRules.Include) || (excluded && fileSpecification.BackupRule == BackupRules.Exclude))
					{
						if (!locations.Contains(ruleSpecification.Location))
						{
							locations.Add(ruleSpecification.Location);
						}
						isActive |= fileSpecification.RuleEnabled;
					}
				}
			}
			return locations;
		}

		/// <summary>Drops rules pending removal and locations left without rules; marks the rest unchanged.</summary>
		public void AcceptChanges()
		{
			foreach (RuleSpecification ruleSpecification in LocationRuleSpecifications)
			{
				foreach (FileSpecification removed in ruleSpecification.FileSpecifications.Where(f => f.RulePendingRemoval).ToList())
				{
					ruleSpecification.FileSpecifications.Remove(removed);
				}
				foreach (FileSpecification fileSpecification in ruleSpecification.FileSpecifications)
				{
					fileSpecification.RuleChanged = false;
				}
			}
			foreach (RuleSpecification empty in LocationRuleSpecifications.Where(r => r.FileSpecifications.Count == 0).ToList())
			{
				LocationRuleSpecifications.Remove(empty);
			}
		}

		/// <summary>The personal policy document of these rules and of the categories that come from the personal policy.</summary>
		public BackupPolicy ConvertRulesToBackupPolicy()
		{
			var backupPolicy = new BackupPolicy();
			if (CombinedFileCategories != null)
			{
				foreach (FileCategory category in CombinedFileCategories.CategoryValues.Where(c => c.FromPersonalPolicy))
				{
					backupPolicy.WellKnownCategories.Add(new WellKnownCategory
					{
						Name = category.CategoryName,
						Id = category.CategoryId,
						Scope = category.Scope,
						Extensions = new List<string>(category.Extensions ?? new List<string>()),
					});
				}
			}
			var scope = new ScopePolicy { Name = "Personal" };
			foreach (RuleSpecification ruleSpecification in LocationRuleSpecifications)
			{
				var location = new Location { DirectoryPath = new DirectoryPath { Path = ruleSpecification.Location } };
				foreach (FileSpecification fileSpecification in ruleSpecification.FileSpecifications.Where(f => !f.RulePendingRemoval))
				{
					location.CatetoryRules.Add(new CategoryReference
					{
						Name = fileSpecification.FileSpec,
						Enabled = fileSpecification.RuleEnabled,
						BackupRule = new CategoryRule { Include = fileSpecification.BackupRule == BackupRules.Include, AllowOverride = true },
						EncryptRule = new CategoryRule { Include = fileSpecification.EncryptRule == EncryptRules.Include, AllowOverride = true },
					});
				}
				if (location.CatetoryRules.Count > 0)
				{
					scope.Locations.Add(location);
				}
			}
			backupPolicy.Policies.Add(scope);
			return backupPolicy;
		}

		public object Clone()
		{
			var copy = new ProtectionRules { CombinedFileCategories = CombinedFileCategories == null ? null : CombinedFileCategories.Clone() };
			foreach (RuleSpecification ruleSpecification in LocationRuleSpecifications)
			{
				copy.LocationRuleSpecifications.Add(ruleSpecification.Clone());
			}
			return copy;
		}
	}
}

namespace Dalvabex.Client.Infrastructure.Policy.Helpers
{
	/// <summary>A file category of the rule model.</summary>
	public class FileCategory
	{
		public static ICategoryRuleFormatter CategoryRuleFormatter { get; set; }

		public string CategoryName { get; set; }
		public Guid CategoryId { get; set; }
		public string Scope { get; set; }
		public bool FromPersonalPolicy { get; set; }
		public IList<string> Extensions { get; set; } = new List<string>();

		/// <summary>A category without extensions selects all files.</summary>
		public bool AllFiles
		{
			get { return Extensions == null || Extensions.Count == 0; }
		}

		public string DisplayName
		{
			get { return CategoryRuleFormatter == null ? CategoryName : CategoryRuleFormatter.TranslateCategoryNameToDisplayName(CategoryName); }
		}

		internal FileCategory Clone()
		{
			var copy = (FileCategory)MemberwiseClone();
			copy.Extensions = new List<string>(Extensions ?? new List<string>());
			return copy;
		}
	}

	/// <summary>How category names and extension lists are shown (the client supplies one).</summary>
	public interface ICategoryRuleFormatter
	{
		string GetCategoryExtensionsString(int numberOfExtensionsBeforeLineBreak, bool allFiles, string categoryName, IList<string> extensions);
		string TranslateCategoryNameToDisplayName(string categoryName);
	}

	/// <summary>Tells the categories that a policy defines for this device (custom) from the enterprise's well-known ones.</summary>
	public static class BackupPolicyConfiguration
	{
		private static readonly HashSet<string> _wellKnownCategoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		internal static void RegisterWellKnownCategory(string categoryName)
		{
			lock (_wellKnownCategoryNames)
			{
				_wellKnownCategoryNames.Add(categoryName);
			}
		}

		/// <summary>True when no enterprise policy read so far defines a category of that name.</summary>
		public static bool IsCustomCategory(string categoryName)
		{
			lock (_wellKnownCategoryNames)
			{
				return !_wellKnownCategoryNames.Contains(categoryName ?? string.Empty);
			}
		}
	}
}
