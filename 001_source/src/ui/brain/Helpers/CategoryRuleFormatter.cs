/*
 * Hands out one lazily created, shared formatter for category rules. Its extension string is the
 * extensions joined with commas, and its display name is the category name returned unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Dalvabex.Client.Infrastructure.Policy.Helpers;

namespace ui.brain.Helpers
{
	public class CategoryRuleFormatter : ICategoryRuleFormatter
	{
		#region Private Static Fields

		private static CategoryRuleFormatter _instance;
		public static object _categoryRuleFormatterLockObject = new object ();
		#endregion

		#region Public Static Properties

		public static CategoryRuleFormatter Instance {
			get {
				// The instance is created on first access. The second null check inside the lock
				// covers a thread that waited on the lock while another thread created the
				// instance.
				if (_instance == null) {
					lock (_categoryRuleFormatterLockObject) {
						if (_instance == null) {
							_instance = new CategoryRuleFormatter ();
						}
					}
				}
				return _instance;
			}
		}
		#endregion
		#region Con(de)structors
		private CategoryRuleFormatter ()
		{
		}
		#endregion

		#region Public Methods
		public string GetCategoryExtensionsString (int numberOfExtensionsBeforeLineBreak, bool allFiles, string categoryName, IList<string> extensions)
		{
			// For ["jpg", "png"] this returns "jpg,png", and an empty list gives an empty string.
			// Enumerable.ToArray throws if extensions is null.
			return string.Join (",",extensions.ToArray());
		}


		public string TranslateCategoryNameToDisplayName (string categoryName)
		{
			return categoryName;
		}
		#endregion
	}
}
