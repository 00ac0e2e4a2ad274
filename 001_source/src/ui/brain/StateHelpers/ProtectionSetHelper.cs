/*
 * Loads the enterprise and personal backup policies through the brain, merges their file
 * categories into one set of protection rules, and sends them to the UI as inclusion and exclusion
 * protect sets. GetPolicy starts a callback chain. The enterprise result is parsed first, then the
 * personal request goes out with a PolicyRetrievalHelper as user state, and its completion stores
 * the helper and sends the sets. UI edits and deletes of a category work on a clone of the stored
 * rules, publish the clone, start the at-rest encryption check and save the personal policy as
 * XML. The stored rules live in static fields of LockedProtectionRules, so every instance of this
 * class shares them, and each access goes through one process-wide lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ui.brain.Brains;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.Helpers;
using Dalvabex.Client.Infrastructure.Policy;
using Dalvabex.Client.Infrastructure.Policy.Helpers;
using Dalvabex.Client.Infrastructure.ProtectionService;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    public class ProtectionSetHelper
    {
        /// <summary>
        /// Brain through which every configuration request, save and UI message is sent; the
        /// completion methods below are handed to it as callbacks.
        /// </summary>
        private BrainBase _brain;
        /// <summary>
        /// Last enterprise policy that was parsed successfully. Only the success path assigns it,
        /// so a later failed fetch leaves the earlier value in place. RemoveDisabledCategories
        /// reads it while the personal policy is processed.
        /// </summary>
        private BackupPolicy _enterpriseBackupPolicy;

        public ProtectionSetHelper(LoggingContext loggingContext, BrainBase brain)
        {
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectionSetHelper.ProtectionSetHelper"))
            {
                try
                {
                    // Only the brain is kept; the logging context serves this constructor's log
                    // scope alone.
                    _brain = brain;

                }
                catch (Exception ex)
                {
                    lgm.LogException(LogLevel.DCERROR, ex);
                }                
            }
        }

        /// <summary>
        /// Get the AtRest Encryption initialization state.  This needs to occur prior to doing an add or remove of a protection rule.
        /// </summary>
        /// <param name="loggingContext"></param>
        private void InitAtRestEncryptionIfNecessary(LoggingContext loggingContext)
        {
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectionSetHelper.GetAtRestEncryptionStateCompleted"))
            {
                try
                {
                    // The request goes through the brain and its result arrives in
                    // GetAtRestEncryptionStateCompleted. An exception thrown while sending is
                    // logged as a warning and not passed on, so the edit or delete that called
                    // this still goes on to save.
                    _brain.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(), GetAtRestEncryptionStateCompleted, null);
                }
                catch(Exception ex)
                {
                    lgm.LogException(LogLevel.DCWARN, ex);
                }
            }
        }

        /// <summary>
        /// Callback for the state request. It builds its own logging context because the caller's
        /// context isn't passed through.
        /// </summary>
        private void GetAtRestEncryptionStateCompleted(MessageResponse messageResponse, EmptyMessage input, GetAtRestEncryptionStateOutput output, object userState)
        { 
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "ProtectionSetHelper.GetAtRestEncryptionStateCompleted");
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectionSetHelper.GetAtRestEncryptionStateCompleted"))
            {
                try
                {
                    // Only NeedsInit and NeedsMigration start initialization; every other state
                    // leaves encryption as it is. The whole output object is handed to
                    // InitializeEncryption.
                    if (output.InitState == AtRestEncryptionInitState.NeedsInit || output.InitState == AtRestEncryptionInitState.NeedsMigration)
                    { 
                        _brain.InitializeEncryption(loggingContext, output);
                    }
                }
                catch (Exception ex) 
                {
                    lgm.LogException(LogLevel.DCWARN, ex);
                }
            }
        }

        /// <summary>
        /// Entry point for loading policy. It only sends the EnterpriseBackup request; the rest of
        /// the load happens in GetEnterprisePolicyCompleted and GetPersonalPolicyCompleted once the
        /// brain replies.
        /// </summary>
        public void GetPolicy(LoggingContext loggingContext)
        {
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectionSetHelper.GetPolicy"))
            {
                _brain.GetUserPolicyConfiguration(loggingContext, new GetConfigurationInput("Policy", "EnterpriseBackup"), GetEnterprisePolicyCompleted, null);
            }
        }

        private void GetEnterprisePolicyCompleted(MessageResponse messageResponse, GetConfigurationInput input, GetConfigurationOutput output, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Enterprise policy retrieved");
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectTask.GetEnterprisePolicyCompleted"))
            {
                try
                {
                    // A fresh helper for each load gathers the enterprise categories and policy.
                    // It travels to the personal callback as user state and becomes shared only
                    // when that callback stores it.
                    var helper = new PolicyRetrievalHelper();

                    // A failed message and a non-success status are both only logged. The load
                    // still continues with the personal request, and the helper then holds no
                    // enterprise category except All Files.
                    if (messageResponse.MessageOutcome != MessageOutcome.Successful)
                    {
                        var infoForLogging = string.Format("MessageOutcome = {0}; MessageInformation = {1}", messageResponse.MessageOutcome, messageResponse.Information);
                        lgm.Log(LogLevel.DCWARN, "Failed to get successful response from GetUserPolicyConfiguraton for Policy/EnterpriseBackup call.", infoForLogging);                        
                    }
                    else if (output.Status == GetConfigurationStatus.Success)
                    {
                        // The configuration string is read as BackupPolicy XML. Malformed XML
                        // throws from Deserialize and ends in the catch below, which skips the
                        // personal request altogether.
                        XmlSerializer serializer = new XmlSerializer(typeof(BackupPolicy));
                        using (StringReader reader = new StringReader(output.Configuration))
                        {
                            _enterpriseBackupPolicy = serializer.Deserialize(reader) as BackupPolicy;
                        }

                        // Acts as a null check: the as cast above yields null when the result is
                        // not a BackupPolicy. The helper then keeps its empty enterprise
                        // categories and no enterprise policy.
                        if (_enterpriseBackupPolicy is BackupPolicy)
                        {
                            // Enterprise categories are built with the flag false, while the
                            // personal ones in GetPersonalPolicyCompleted are built with true.
                            helper.EnterpriseFileCategories = new FileCategories(_enterpriseBackupPolicy.WellKnownCategories, false);
                            helper.EnterpriseBackupPolicy = _enterpriseBackupPolicy;
                        }
                    }
                    else
                    {
                        string infoForLogging = string.Format("Unable to get current rule set. Status = {0}", output.Status);
                        lgm.Log(LogLevel.DCWARN, "Failure to get configuration information.", infoForLogging);
                    }

                    
                    // All Files is added on every load, whether or not the enterprise fetch
                    // worked. It gets a new random id each time, so its CategoryId differs from
                    // one load to the next.
                    helper.EnterpriseFileCategories.AddAFileCategory(new FileCategory() { CategoryName = "All Files", CategoryId = Guid.NewGuid(), FromPersonalPolicy = false, Scope = "Enterprise" });

                    // Chains the personal request; the helper is passed as user state and cast
                    // back in GetPersonalPolicyCompleted.
                    _brain.GetUserPolicyConfiguration(loggingContext, new GetConfigurationInput("Policy", "PersonalBackup"), GetPersonalPolicyCompleted, helper);
                }
                catch (Exception ex)
                {
                    lgm.LogException(LogLevel.DCWARN, "Exception while trying to get policy configuration", ex);
                    return;
                }
            }
        }

		/// <summary>
		/// Drops from the personal categories each category that the enterprise policy lists as
		/// disabled, unless a personal rule still names it. For example, with Music disabled by
		/// enterprise and present among the personal categories, Music is removed when no personal
		/// location rule is named Music, and kept when one is.
		/// </summary>
		private void RemoveDisabledCategories(BackupPolicy personalBackupPolicy, FileCategories personalFileCategories)
		{
            // Nothing is removed when no enterprise policy has been parsed or when it lists no
            // disabled categories.
            if (_enterpriseBackupPolicy?.DisabledWellKnownCategories == null) 
                return;

            // Entries with a null Categories list are skipped, and the rest are flattened into one
            // sequence of category references.
            var disabledCategories = _enterpriseBackupPolicy.DisabledWellKnownCategories
                .Where(dwc => dwc.Categories != null)
                .SelectMany(dwc => dwc.Categories);

            if (disabledCategories == null || !disabledCategories.Any())
                return;

            foreach (var disabledCategory in disabledCategories)
            {
                // Lookup is by name; a disabled category that the personal set doesn't contain is
                // passed over.
                var personalCategory = personalFileCategories.GetFileCategory(disabledCategory.Name);
                if (personalCategory != null && !DisabledCategoryFoundInPersonalPolicyRules(personalBackupPolicy, disabledCategory.Name))
                {
                    personalFileCategories.RemoveAFileCategory(personalCategory);
                }
            }
        }

        /// <summary>
        /// Scans every scope, location and category rule of the personal policy for a rule whose
        /// name equals the given name, ignoring case under the invariant culture. Scopes or
        /// locations without lists are skipped, and the first match returns true.
        /// </summary>
        private bool DisabledCategoryFoundInPersonalPolicyRules(BackupPolicy personalBackupPolicy, string disabledCategoryName)
        {
            foreach (var scope in personalBackupPolicy.Policies)
            {
                if (scope.Locations == null)
                    continue;

                foreach (var location in scope.Locations)
                {
                    if (location.CatetoryRules == null)
                        continue;

                    foreach (var rule in location.CatetoryRules)
                    {
                        if (string.Compare(rule.Name, disabledCategoryName, StringComparison.InvariantCultureIgnoreCase) == 0)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Completes the load. It parses the personal policy, merges its categories into the
        /// helper's enterprise ones, builds the protection rules, stores the helper in the shared
        /// slot and sends the sets to the UI.
        /// </summary>
        private void GetPersonalPolicyCompleted(MessageResponse messageResponse, GetConfigurationInput input, GetConfigurationOutput output, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Personal policy retrieved");
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectTask.GetPersonalPolicyCompleted"))
            {
                try
                {
                    // userState is the helper created in GetEnterprisePolicyCompleted; the cast
                    // throws for anything else, and the catch logs it.
                    var helper = (PolicyRetrievalHelper)userState;

                    // On a failed message nothing is stored or sent, so the shared rules keep
                    // whatever an earlier load left.
                    if (messageResponse.MessageOutcome != MessageOutcome.Successful)
                    {
                        var infoForLogging = string.Format("MessageOutcome = {0}; MessageInformation = {1}", messageResponse.MessageOutcome, messageResponse.Information);
                        lgm.Log(LogLevel.DCWARN, "Failed to get successful response from GetConfiguration call.", infoForLogging);
                    }
                    else
                    {
                        BackupPolicy personalBackupPolicy = null;
                        if (output.Status == GetConfigurationStatus.Success)
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(BackupPolicy));
                            using (StringReader reader = new StringReader(output.Configuration))
                            {
                                personalBackupPolicy = serializer.Deserialize(reader) as BackupPolicy;
                            }
                        }
                        else if (output.Status == GetConfigurationStatus.NoConfigurationFound)
                        {
                            // first time to read? fine
                            personalBackupPolicy = new BackupPolicy();
                        }
                        else
                        {
                            string infoForLogging = string.Format("Unable to get current rule set. Status = {0}", output.Status);
                            lgm.Log(LogLevel.DCWARN, "Failure to get configuration information.", infoForLogging);
                            // Any status other than Success and NoConfigurationFound stops here
                            // without storing or sending anything.
                            return;
                        }

                        // Null when the deserialized object isn't a BackupPolicy. The merge and
                        // the removal of disabled categories are then skipped, and only the
                        // enterprise categories go forward.
                        if (personalBackupPolicy is BackupPolicy)
                        {
                            // Personal categories are trimmed of enterprise-disabled ones before
                            // merging, so a disabled category survives only when a personal rule
                            // refers to it.
                            FileCategories fileCategories = new FileCategories(personalBackupPolicy.WellKnownCategories, true);
							RemoveDisabledCategories(personalBackupPolicy, fileCategories);

                            // The personal categories are merged into the enterprise set itself,
                            // so that object now holds the combined set.
                            helper.EnterpriseFileCategories.CombineCategories(fileCategories);
                        }
                        // CombinedFileCategories becomes the same object as
                        // EnterpriseFileCategories, not a copy; changes made through one are seen
                        // through the other.
                        helper.CombinedFileCategories = helper.EnterpriseFileCategories;

                        // The rules are built from the personal policy and the combined
                        // categories. The enterprise policy stays only on the helper, for the
                        // admin sets.
                        helper.ProtectionRules = new ProtectionRules(loggingContext, personalBackupPolicy, helper.CombinedFileCategories);

                        // Storing the helper replaces the previously shared one for every instance
                        // of this class; the lock is held only for the assignment.
                        using (var lockedProtectionRules = new LockedProtectionRules())
                        {
                            lockedProtectionRules.PolicyRetrievalHelper = helper;
                        }

                        // Reads back, through the lock, the helper just stored, so this call has
                        // to come after the assignment above.
                        SendProtectionRules(loggingContext);
                    }
                }
                catch (Exception ex)
                {
                    lgm.LogException(LogLevel.DCWARN, "Exception while trying to get policy configuration", ex);
                    return;
                }
            }

        }

        /// <summary>
        /// Builds two protect sets per combined category, inclusion first and then exclusion, in
        /// display-name order, so n categories give 2n entries. It adds the admin sets from the
        /// enterprise policy and sends both lists to the UI in one message. It reads the shared
        /// helper, so a load must have completed first.
        /// </summary>
        private void SendProtectionRules(LoggingContext loggingContext)
        {
            List<ProtectSet> protectSets = new List<ProtectSet>();
            List<ProtectSet> adminProtectSets = new List<ProtectSet>();

            using (var lockedProtectionRules = new LockedProtectionRules())
            {
                // When the rules hold no combined categories, the user list stays empty but the
                // message is still sent.
                if (lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules.CombinedFileCategories != null)
                {
                    ProtectSet protectSet = null;
                    foreach (FileCategory fileCategory in lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules.CombinedFileCategories.SortedCategoriesByDisplayName)
                    {
                        protectSet = GetProtectSet(fileCategory, lockedProtectionRules.PolicyRetrievalHelper, true);
                        protectSets.Add(protectSet);
                        protectSet = GetProtectSet(fileCategory, lockedProtectionRules.PolicyRetrievalHelper, false);
                        protectSets.Add(protectSet);
                    }
                }
                // Admin sets are built only when an enterprise policy was parsed; otherwise an
                // empty admin list is sent.
                if (lockedProtectionRules.PolicyRetrievalHelper.EnterpriseBackupPolicy is BackupPolicy)
                {
                    adminProtectSets = GetAdminDefinedRules(loggingContext, lockedProtectionRules.PolicyRetrievalHelper.EnterpriseBackupPolicy);

                }
            }
            // The message goes out after the lock is released and carries the local lists, not the
            // shared rules.
            _brain.InvokeAction(loggingContext, new SetProtectSetMessage(protectSets, adminProtectSets));
        }

        /// <summary>
        /// looks at enterprise policy scopes and creates a list of admin defined protect set messages
        /// </summary>
        /// <param name="enterpriseBackupPolicy"></param>
        private List<ProtectSet> GetAdminDefinedRules(LoggingContext loggingContext, BackupPolicy enterpriseBackupPolicy)
        {
            // Groups the enterprise category rules into one protect set per combination of
            // category name, include or exclude, and override flag, collecting each rule's
            // location path. For example, an include rule for Music without override under both
            // C:\A and D:\B yields one inclusion set whose Locations are C:\A and D:\B. The same
            // rule with override allowed would form a second set.
            List<ProtectSet> adminRuleProtSets = new List<ProtectSet>(); 
            if (enterpriseBackupPolicy.Policies == null)
            {
                return adminRuleProtSets;
            }

            foreach (ScopePolicy enterprisePolicyScope in enterpriseBackupPolicy.Policies)
            {
                // Scopes, locations and rules with null lists, or with no backup rule, are skipped
                // rather than failing the whole list.
                if(enterprisePolicyScope.Locations == null)
                {
                    continue;
                }
                foreach (Location location in enterprisePolicyScope.Locations) // for each location
                {
                    if (location.CatetoryRules == null)
                    {
                        continue;
                    }
                    foreach (CategoryReference categoryRule in location.CatetoryRules) // for each rule
                    {
                        if (categoryRule.BackupRule == null)
                        {
                            continue;
                        }
                        bool include = categoryRule.BackupRule.Include;
                        bool allowOverride = categoryRule.BackupRule.AllowOverride;
                        // Include true maps to Inclusion and false to Exclusion.
                        ProtectSetType categorySetType = include ? ProtectSetType.Inclusion : ProtectSetType.Exclusion;
                        // Linear search over the sets built so far, matching all three keys; the
                        // name comparison is case-sensitive.
                        ProtectSet protectionSet = adminRuleProtSets.FirstOrDefault(ps => ps.AllowUserOverride == allowOverride && ps.CategoryName == categoryRule.Name && ps.SetType == categorySetType);
                        if (protectionSet == null)
                        {
                            // Admin sets carry no extensions, are always active and are never
                            // personally scoped.
                            adminRuleProtSets.Add(new ProtectSet()
                            {
                                AllowUserOverride = allowOverride,
                                CategoryName = categoryRule.Name,
                                Extensions = new List<string>(),
                                IsActive = true,
                                IsPersonalScopedCategory = false,
                                Locations = new List<string>() { location.DirectoryPath.Path },
                                SetType = categorySetType
                            });
                        }
                        else
                        {
                            // Paths are appended without a check for repeats, so a location listed
                            // twice for the same rule appears twice.
                            protectionSet.Locations.Add(location.DirectoryPath.Path);
                        }
                    }
                }
            }
            return adminRuleProtSets;
        }

        /// <summary>
        /// Builds the UI protect set for one category in one direction, taking its locations and
        /// active flag from the current rules.
        /// </summary>
        private ProtectSet GetProtectSet(FileCategory fileCat, PolicyRetrievalHelper policyRetrievalHelper, bool included)
        {

            bool isActive;
            // Passes included and its negation as the two flags, so exactly one of them is set on
            // each call.
            IList<string> temporaryLocations = policyRetrievalHelper.ProtectionRules.GetLocationsForSpecificCategory(fileCat.CategoryName, included, !included, out isActive);
            // With no locations the UI still gets a default: the My Documents path for an All
            // Files category, %AllDrives% for any other, with the set marked inactive. For
            // example, an exclusion set for Video with no returned locations shows %AllDrives% and
            // IsActive false.
            if (temporaryLocations.Count == 0)
            {
                if (fileCat.AllFiles)
                {
                    temporaryLocations.Add(UtilityHelpers.GetMyDocumentsPath());
                }
                else
                {
                    temporaryLocations.Add("%AllDrives%");
                }
                isActive = false;
            }
            // A category counts as personally scoped when its Scope is Personal in any case, or
            // when Scope is blank and it came from the personal policy and is a custom category.
            // HandleUpdateCategory fills blank scopes by the same rule. Extensions and locations
            // are copied into new lists.
            return new ProtectSet()
            {
                CategoryName = fileCat.CategoryName,
                Extensions = new List<string>(fileCat.Extensions),
                SetType = included ? ProtectSetType.Inclusion : ProtectSetType.Exclusion,
                IsPersonalScopedCategory = string.Equals(fileCat.Scope, "Personal", StringComparison.InvariantCultureIgnoreCase)
                    || (string.IsNullOrWhiteSpace(fileCat.Scope) && fileCat.FromPersonalPolicy && BackupPolicyConfiguration.IsCustomCategory(fileCat.CategoryName)),
                Locations = new List<string>(temporaryLocations),
                IsActive = isActive,
                CategoryId = fileCat.CategoryId        // Adding CategoryId to fileCategory sent to UI.
            };
        }

        /// <summary>
        /// Applies a category edit sent from the UI. A categoryId that doesn't parse as a GUID is
        /// replaced by a new one. isPersonalScopedCategory and isActive must read true or false,
        /// and type must name a ProtectSetType member. Any other failure throws and is logged by
        /// the catch, which leaves the shared rules untouched.
        /// </summary>
        public void HandleUpdateCategory(LoggingContext loggingContext, Newtonsoft.Json.Linq.JObject data)
        {
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectionSetHelper.HandleUpdateCategory"))
            {
                try
                {
                    string categoryName = data["categoryName"].ToString();
                    Guid categoryId;
                    if (!Guid.TryParse(data["categoryId"].ToString(), out categoryId))
                    {
                        categoryId = Guid.NewGuid();
                    }
                    bool isPersonalScopedCategory = bool.Parse(data["isPersonalScopedCategory"].ToString());
                    ProtectSetType type = (ProtectSetType)Enum.Parse(typeof(ProtectSetType), data["type"].ToString());
                    bool categoryEnabled = bool.Parse(data["isActive"].ToString());
                    // The as cast gives null for a field that isn't a JSON array, and Select then
                    // throws into the catch.
                    List<string> extensions = (data["extensions"] as Newtonsoft.Json.Linq.JArray).Select(t => t.ToString()).ToList();
                    List<string> locations = (data["locations"] as Newtonsoft.Json.Linq.JArray).Select(t => t.ToString()).ToList();
                    //setting initial data from UI message to construct the file category and protection rule
                    if (locations.Count == 0) //for "All folders & subfolders" selection
                    {
                        // An empty selection is stored as %AllDrives%, which
                        // UpdateProtectionRulesFromEditRuleDiag treats as its all-folders case.
                        locations.Add("%AllDrives%");
                    }

                    ProtectionRules tempProtectRules = null;
                    using (var lockedProtectionRules = new LockedProtectionRules())
                    {
                        // Edits go to a clone taken under the lock. The shared rules change only
                        // when UpdateProtectionRulesFromEditRuleDiag stores the clone.
                        tempProtectRules = lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules.Clone() as ProtectionRules;
                    }
                    // Blank scopes on the clone are filled in: Personal for a custom category from
                    // the personal policy, Enterprise for everything else.
                    foreach (FileCategory cat in tempProtectRules.CombinedFileCategories.CategoryValues)
                    {
                        if (string.IsNullOrWhiteSpace(cat.Scope))
                        {
                            if (cat.FromPersonalPolicy && BackupPolicyConfiguration.IsCustomCategory(cat.CategoryName))
                            {
                                cat.Scope = "Personal";
                            }
                            else
                            {
                                cat.Scope = "Enterprise";
                            }
                        }
                    }
                    // The edited category is rebuilt from the message alone and always flagged as
                    // coming from the personal policy before it goes to ReplaceOrAddAFileCategory.
                    FileCategory tempFileCategory = new FileCategory() { CategoryName = categoryName, CategoryId = categoryId, Scope = isPersonalScopedCategory ? "Personal" : "Enterprise", FromPersonalPolicy = true };
                    if (extensions != null && extensions.Count > 0)
                    {
                        foreach (string ext in extensions)
                        {
                            tempFileCategory.Extensions.Add(ext);
                        }
                    }

                    //replacing or adding the file category to fileCategories
                    tempProtectRules.CombinedFileCategories.ReplaceOrAddAFileCategory(tempFileCategory);

                    //check all new categories
                    //these are used to update the file category
                    bool oldCategoryIsActive;
                    // Old locations are read for the edited category in the direction of the edit,
                    // inclusion or exclusion, so the dialog handler can work out which locations
                    // were dropped.
                    IList<string> oldLocations = tempProtectRules.GetLocationsForSpecificCategory(categoryName, type == ProtectSetType.Inclusion, type == ProtectSetType.Exclusion, out oldCategoryIsActive);
                    UpdatedCategoryRule updatedRule = new UpdatedCategoryRule()
                    {
                        FileCategory = tempFileCategory,
                        IsProtectRule = type == ProtectSetType.Inclusion,
                        CategoryEnabled = categoryEnabled,
                        OldLocations = oldLocations,
                        NewLocations = locations
                    };

                    UpdateProtectionRulesFromEditRuleDiag(loggingContext, updatedRule, tempProtectRules);                    
                }
                catch (Exception ex)
                {
                    lgm.LogException(LogLevel.DCWARN, "Unexpected exception while responding to UpdateCategory message", ex);
                }

            }
        }

        /// <summary>
        /// Update protection rules from the edit rule dialog.
        /// </summary>
        /// <param name="categoryRule">updated category rule</param>
        private void UpdateProtectionRulesFromEditRuleDiag(LoggingContext loggingContext, UpdatedCategoryRule categoryRule, ProtectionRules tempProtectRules)
        {
            //first determine which locations are removed.
            IList<string> RemovedLocations = new List<string>();
            // Dropped locations are those in OldLocations but not in NewLocations, compared
            // exactly. For example, old C:\A and C:\B with new C:\B and C:\C drop only C:\A.
            foreach (string location in categoryRule.OldLocations)
            {
                if (!categoryRule.NewLocations.Contains(location))
                {
                    RemovedLocations.Add(location);
                }
            }
            ////now remove any file specifications at the location that were removed
            foreach (string location in RemovedLocations)
            {
                RuleSpecification tempRuleSpec;
                FileSpecification fileSpec;
                // The false argument and the checked return mean a missing location or file spec
                // is skipped. Only this category's file spec is removed; other categories at that
                // location stay.
                if (tempProtectRules.GetRuleSpecForLocation(location, false, out tempRuleSpec))
                {
                    //if we have a fileSpecification for this category remove it
                    if (tempRuleSpec.GetFileSpecForFileSelector(categoryRule.FileCategory.CategoryName, false, out fileSpec))
                    {
                        tempRuleSpec.FileSpecifications.Remove(fileSpec);
                    }
                }
            }
            //adding new locations or modifying existing.  if all drives/all folders are new selected
            if ((categoryRule.NewLocations.Count != 1) || ((categoryRule.NewLocations.Count == 1) && (categoryRule.NewLocations[0] != "%AllDrives%")))
            {
                foreach (string location in categoryRule.NewLocations)
                {
                    RuleSpecification temporaryRuleSpec;
                    // Called with true and with its return unchecked, as is the file spec lookup
                    // below. Each new location thus ends up with a spec for this category, new or
                    // reused.
                    tempProtectRules.GetRuleSpecForLocation(location, true, out temporaryRuleSpec);
                    FileSpecification fileSpec;
                    temporaryRuleSpec.GetFileSpecForFileSelector(categoryRule.FileCategory.CategoryName, true, out fileSpec);
                    // Kept locations are rewritten as well as new ones, so direction and enabled
                    // state follow the dialog everywhere.
                    ModifyFileSpec(fileSpec, categoryRule);
                    fileSpec.RuleEnabled = categoryRule.CategoryEnabled;
                }
            }
            else if (categoryRule.CategoryEnabled)//new location is all drives/all folders and the category is checked true
            {
                // Enabled all-folders case. The rule goes at the My Documents path for an All
                // Files category and at %AllDrives% for others, the same defaults that
                // GetProtectSet shows.
                RuleSpecification tempRuleSpec;
                if (categoryRule.FileCategory.AllFiles)
                {
                    tempProtectRules.GetRuleSpecForLocation(UtilityHelpers.GetMyDocumentsPath(), true, out tempRuleSpec);
                }
                else
                {
                    tempProtectRules.GetRuleSpecForLocation("%AllDrives%", true, out tempRuleSpec);
                }
                FileSpecification fileSpec;
                tempRuleSpec.GetFileSpecForFileSelector(categoryRule.FileCategory.CategoryName, true, out fileSpec);
                ModifyFileSpec(fileSpec, categoryRule);
                fileSpec.RuleEnabled = categoryRule.CategoryEnabled;
            }
            else //new location is all drives/all folder and the category is checked false
            {
                RuleSpecification tempRuleSpec;
                // Disabled all-folders case. The category's file spec is removed from that same
                // default location instead of being stored as a disabled rule.
                if (categoryRule.FileCategory.AllFiles)
                {
                    FileSpecification fileSpec;
                    if (tempProtectRules.GetRuleSpecForLocation(UtilityHelpers.GetMyDocumentsPath(), false, out tempRuleSpec))
                    {
                        if (tempRuleSpec.GetFileSpecForFileSelector(categoryRule.FileCategory.CategoryName, false, out fileSpec))
                        {
                            tempRuleSpec.FileSpecifications.Remove(fileSpec);
                        }
                    }
                }
                else
                {
                    FileSpecification fileSpec;
                    if (tempProtectRules.GetRuleSpecForLocation("%AllDrives%", false, out tempRuleSpec))
                    {
                        if (tempRuleSpec.GetFileSpecForFileSelector(categoryRule.FileCategory.CategoryName, false, out fileSpec))
                        {
                            tempRuleSpec.FileSpecifications.Remove(fileSpec);
                        }
                    }
                }
            }
            // Save within locked protection rules
            using (var lockedProtectionRules = new LockedProtectionRules())
            {
                // The edited clone replaces the shared rules before saving, so SavePersonalPolicy
                // serializes the edited rules.
                lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules = tempProtectRules;
            }

            // The encryption state check is only started here; its reply is handled in
            // GetAtRestEncryptionStateCompleted.
            InitAtRestEncryptionIfNecessary(loggingContext);

            // save personal policy.
            SavePersonalPolicy(loggingContext, true);
        }


        /// <summary>
        /// Deletes a category named in the UI message. The name must match exactly, case included,
        /// and an unknown name does nothing. The lock stays held through the deletion and the save,
        /// and DeleteFileTypeSetFromRules takes it again, which works because a Monitor lock can be
        /// re-entered by the thread holding it.
        /// </summary>
        public void HandleDeleteCategory(LoggingContext loggingContext, Newtonsoft.Json.Linq.JObject data)
        {
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectionSetHelper.HandleDeleteFileCategory"))
            {
                try
                {
                    using (var lockedProtectionRules = new LockedProtectionRules())
                    {
                        ProtectionRules protectRules = lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules;
                        string categoryName = data["categoryName"].ToString();
                        FileCategory fileCategory = protectRules.CombinedFileCategories.SortedCategoriesByDisplayName.FirstOrDefault(c => c.CategoryName == categoryName);
                        if (fileCategory != null)
                        {
                            // The deletion works on a clone, which becomes shared only inside
                            // DeleteFileTypeSetFromRules.
                            ProtectionRules tempProtectRules = protectRules.Clone() as ProtectionRules;
                            // Persist within locked protection rules
                            DeleteFileTypeSetFromRules(loggingContext, tempProtectRules, fileCategory);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The raw JSON is logged with the exception to show which request failed.
                    lgm.LogException(LogLevel.DCWARN, "Exception deleting filecateogory", data.ToString(Newtonsoft.Json.Formatting.None), ex);
                }

            }
        }
        /// <summary>
        /// remove the filty type set and all protection rules for this set from the list passed in
        /// </summary>
        /// <param name="fileCategory">file category</param>
        private void DeleteFileTypeSetFromRules(LoggingContext loggingContext, ProtectionRules tempProtectRules, FileCategory fileCategory)
        {
            // Re-enters the lock that its caller already holds.
            using (var lockedProtectionRules = new LockedProtectionRules())
            {
                ProtectionRules protectionRules = lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules;

                //remove the category and reset the file categories
                tempProtectRules.CombinedFileCategories.RemoveAFileCategory(fileCategory);

                //remove the rules for this category
                bool tempIsActive;
                // Both flags are passed true, unlike the single-direction calls elsewhere, so the
                // search covers inclusion and exclusion together.
                IList<string> locations = tempProtectRules.GetLocationsForSpecificCategory(fileCategory.CategoryName, true, true, out tempIsActive);
                //if no locations that is ok, the category could be disabled, which means its in the include list and the exclude list
                if (locations != null)
                {
                    // When the list is null the clone is dropped, and nothing is published or
                    // saved, the category removal included. An empty list still publishes and
                    // saves the clone without the category.
                    foreach (string location in locations)
                    {
                        RuleSpecification tempRuleSpec;
                        FileSpecification tempFileSpec;
                        if (tempProtectRules.GetRuleSpecForLocation(location, false, out tempRuleSpec))
                        {
                            if (tempRuleSpec.GetFileSpecForFileSelector(fileCategory.CategoryName, false, out tempFileSpec))
                            {
                                tempRuleSpec.FileSpecifications.Remove(tempFileSpec);
                            }
                        }
                    }
                    // Save within locked protection rules
                    lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules = tempProtectRules;

                    // As in the edit path, the encryption state check is started before the
                    // personal policy is saved.
                    InitAtRestEncryptionIfNecessary(loggingContext);

                    SavePersonalPolicy(loggingContext, true);
                }
            }
        }

        /// <summary>
        /// Rewrites a file spec for the edited category. Its selector becomes the category name,
        /// and its backup and encryption rules both follow the direction: Include for a protect
        /// rule, Exclude otherwise. The change and pending-removal markers are cleared.
        /// </summary>
        private void ModifyFileSpec(FileSpecification fileSpec, UpdatedCategoryRule categoryRule)
        {
            fileSpec.FileSpec = categoryRule.FileCategory.CategoryName;
            fileSpec.FileSpecType = FileSpecTypes.WellKnownSelector;
            fileSpec.BackupRule = categoryRule.IsProtectRule ? BackupRules.Include : BackupRules.Exclude;
            fileSpec.EncryptRule = categoryRule.IsProtectRule ? EncryptRules.Include : EncryptRules.Exclude;
            fileSpec.RuleChanged = false;
            fileSpec.RulePendingRemoval = false;
            fileSpec.RuleEnabled = categoryRule.CategoryEnabled;
        }

        /// <summary>
        ///  Save it - nadda can do until done
        /// </summary>
        private void SavePersonalPolicy(LoggingContext loggingContext, bool forceRedraw)
        {
            // Serializes a clone of the shared rules and sends it as the PersonalBackup
            // configuration. forceRedraw rides along as user state and decides whether the
            // completion resends the sets to the UI. The lock is held through serialization and
            // the send.
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectTask.SavePersonalPolicy"))
            {
                try
                {
                    using (var lockedProtectionRules = new LockedProtectionRules())
                    {
                        // Changes are accepted only on the clone, so the shared rules keep their
                        // pending state until SavePersonalPolicyCompleted sees a successful save.
                        ProtectionRules protRules = lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules.Clone() as ProtectionRules;
                        // Accept all changes on the clone copy of protection rules, should there be a failure.
                        protRules.AcceptChanges();
                        BackupPolicy tempBackupPolicy = protRules.ConvertRulesToBackupPolicy();
                        XmlSerializer serializer = new XmlSerializer(tempBackupPolicy.GetType());
                        using (StringWriter writer = new StringWriter())
                        {
                            XmlWriterSettings settings = new XmlWriterSettings();
                            // No XML declaration and no indentation, so the payload is one compact
                            // element.
                            settings.OmitXmlDeclaration = true;
                            settings.Indent = false;
                            using (XmlWriter xw = XmlWriter.Create(writer, settings))
                            {
                                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                                // Mapping an empty prefix to an empty namespace keeps
                                // XmlSerializer from adding its default xsi and xsd namespace
                                // declarations.
                                ns.Add("", "");
                                // Serialize based on the cloned copy, should there be a failure
                                serializer.Serialize(xw, tempBackupPolicy, ns);
                                _brain.SaveUserPolicyConfiguration(loggingContext, new SaveConfigurationInput("Policy", "PersonalBackup", writer.ToString() ), SavePersonalPolicyCompleted, forceRedraw);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When this fails, no save request goes out and nothing is reported to the UI.
                    lgm.LogException(LogLevel.DCWARN, "Exception while trying to apply rule changes by saving the Personal Backup Policy", ex);
                    return;
                }
            }
        }

        /// <summary>
        /// Reports every save result to the UI. Only on a successful message with Success status
        /// does it accept the changes on the shared rules and, when userState is true, rebuild and
        /// resend the protect sets.
        /// </summary>
        private void SavePersonalPolicyCompleted(MessageResponse messageResponse, SaveConfigurationInput input, SaveConfigurationOutput output, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "ProtectionSetHelper.SavePersonalPolicyCompleted");
            using (MethodLogging lgm = new MethodLogging(loggingContext, "ProtectTask.SavePersonalPolicyCompleted"))
            {
                try
                {
                    using (var lockedProtectionRules = new LockedProtectionRules())
                    {
                        ProtectionRules protectRules = lockedProtectionRules.PolicyRetrievalHelper.ProtectionRules;
                        // A null output is reported as Fail.
                        _brain.InvokeAction(loggingContext, new SetPolicySaveResultMessage()
                        {
                            MessageOutcome = messageResponse.MessageOutcome,
                            MessageInfo = messageResponse.Information,
                            SaveConfigurationStatus = output == null ? SaveConfigurationStatus.Fail : output.Status
                        });
                        if (messageResponse.MessageOutcome == MessageOutcome.Successful && output.Status == SaveConfigurationStatus.Success)
                        {
                            protectRules.AcceptChanges();
                            // userState is the forceRedraw flag from SavePersonalPolicy; both
                            // callers here pass true.
                            if ((bool)userState) 
                            {
                                // SendProtectionRules takes the lock again while it is held here,
                                // which Monitor allows on the same thread.
                                SendProtectionRules(loggingContext);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    lgm.LogException(LogLevel.DCWARN, "Exception while trying to apply rule changes by saving the BackupPolicy", ex);
                    return;
                }
            } 
            
        }

        // Class to hold updated category rule info while editing a category rule from UI
        private class UpdatedCategoryRule
        {
            public FileCategory FileCategory { get; set; }
            /// <summary>
            /// Locations the category had in the edited direction before the edit.
            /// </summary>
            public IList<string> OldLocations { get; set; }
            /// <summary>
            /// Locations chosen in the dialog; a single %AllDrives% entry selects the all-folders
            /// handling.
            /// </summary>
            public IList<string> NewLocations { get; set; }
            /// <summary>
            /// True for an inclusion edit, false for an exclusion edit.
            /// </summary>
            public bool IsProtectRule { get; set; }
            /// <summary>
            /// The dialog's isActive value, which becomes RuleEnabled on each file spec written.
            /// </summary>
            public bool CategoryEnabled { get; set; }
        }

        // Class to hold protection rules info while retrieving policy
        private class PolicyRetrievalHelper
        {
            /// <summary>
            /// Starts as an empty set, so All Files can be added and personal categories merged
            /// even when no enterprise policy was read.
            /// </summary>
            public FileCategories EnterpriseFileCategories = new FileCategories(null, false);
            /// <summary>
            /// Set to the same object as EnterpriseFileCategories once the personal policy is
            /// processed.
            /// </summary>
            public FileCategories CombinedFileCategories;
            /// <summary>
            /// The working rules that every edit, delete and save reads or replaces.
            /// </summary>
            public ProtectionRules ProtectionRules;
            /// <summary>
            /// Used only to build the admin protect sets.
            /// </summary>
            public BackupPolicy EnterpriseBackupPolicy;
        }

        /// <summary>
        /// Used to wrap persisted access to the protection rules, ensures that they are in a locked state prior to use..
        /// </summary>
        private class LockedProtectionRules : IDisposable
        {
            /// <summary>
            /// Static, so one lock guards the shared helper for all instances and threads.
            /// </summary>
            private static object _lockObject = new object();
            /// <summary>
            /// The single shared helper; instances of this class are only a way to reach it while
            /// the lock is held.
            /// </summary>
            private static PolicyRetrievalHelper _policyRetrievalHelper;

            private bool _disposed = false;

            /// <summary>
            /// The accessor does no locking of its own; access is guarded only while the instance
            /// used is inside its using block.
            /// </summary>
            public PolicyRetrievalHelper PolicyRetrievalHelper
            {
                get
                {
                    return _policyRetrievalHelper;
                }
                set
                {
                    _policyRetrievalHelper = value;
                }
            }

            public LockedProtectionRules()
            {
                // Blocks until the lock is free. Each instance holds it once until disposed, so it
                // must be disposed on the thread that created it.
                System.Threading.Monitor.Enter(_lockObject);
            }

            /// <summary>
            /// Releases lock on object.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Releases lock on object.
            /// </summary>
            /// <param name="disposing"></param>
            protected virtual void Dispose(bool disposing)
            {
                // The flag turns a second Dispose into a no-op, so one acquisition is released
                // only once. Any exception from Exit is ignored, and the instance still counts as
                // disposed.
                if (!_disposed)
                {
                    try
                    {
                        System.Threading.Monitor.Exit(_lockObject);
                    }
                    catch { }
                    _disposed = true;
                }
            }
        }

    }
}
