/*
 * Answers a UI request to confirm whether a restore can start, replying with a
 * ConfirmRestorabilityMessage through the brain. HandleInitiateConfirmRestorability runs its
 * checks in order: a licensed device, no catalog sync under way, restore allowed by user policy,
 * and no administrative restore running. The first check that fails sends a not-restorable reply
 * and stops. If all pass, SendSuggestedDates builds the point-in-time restore dates from
 * configuration and sends a restorable reply. An exception in either method also produces a
 * not-restorable reply with empty text.
 */
#region USING DIRECTIVES

using System;
using System.Collections.Generic;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Messaging;
using Dalvabex.Client.Resources;
using ui.brain.Messages;
using ui.brain.Brains;

#endregion

namespace ui.brain.StateHelpers
{
    public class InformationRequestHelper
    {
        //Variables

        #region VARIABLES
        private BrainBase _brain;
        #endregion


        #region STATE HELPER METHODS

        public InformationRequestHelper(LoggingContext loggingContext, BrainBase brain)
        {
            _brain = brain;
        }


        public void HandleInitiateConfirmRestorability(LoggingContext loggingContext)
        {
            using var log = new MethodLogging(loggingContext, "InformationRequestHelper.HandleInitiateConfirmRestorability");

            try
            {
                //device has not been activated
                if (_brain.LocalDeviceState != LocalDeviceState.Licensed)
                {
                    ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, "MainNavButton_RestoreTaskUnavailable_DeviceNotActivated", string.Empty);
                    return;
                }


                //check to see if we are expecting initial sync from the web.
                //This is ostensibly a test for newly activated machines
                if (ConnectionProtectionStateHelper.CatalogSyncIsHappening(loggingContext, _brain.DeviceLevelIssues))
                {
                    ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, "MainNavButton_RestoreTaskUnavailable_CatalogSync", string.Empty);
                    return;
                }

                //if the user can't restore, report that and if necessary, send the policy message
                UserPolicySetting policy = UserPolicySettings.GetUserPolicySetting(UserPolicySettingNames.UserRestoreEnabled);
                // Restore is blocked only by a software policy whose boolean default is false. A
                // missing policy or one of another type lets the check pass.
                if (policy != null && policy.PolicyType == UserSettingPolicyType.Software && !policy.BooleanDefault)
                {
                    policy = UserPolicySettings.GetUserPolicySetting(UserPolicySettingNames.UserRestoreEnabledMessage);
                    string userRestoreEnabledMessage = null;
                    // Custom text is taken only from a string-literal policy; otherwise the reply
                    // falls back to a resource key.
                    if (policy != null && policy.PolicyType == UserSettingPolicyType.StringLiteral)
                    {
                        userRestoreEnabledMessage = policy.StringDefault;
                    }

                    if (string.IsNullOrEmpty(userRestoreEnabledMessage))
                    {
                        ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, "MainNavButton_UserRestoreEnabledMessage", string.Empty);
                    }
                    else
                    {
                        // Only one of the resource key and the custom text is passed; the other is
                        // left empty.
                        ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, string.Empty, userRestoreEnabledMessage);
                    }

                    return;
                }

                //if we're running an administrative restore don't allow user initiated restore
                CurrentActivity ca = _brain.CurrentActivity;
                //Account for resuming a restore
                if (ca.CurrentlyRestoringJobId != Guid.Empty
                    && ca.IsAnAdministrativeRestore)
                {
                    //we are restoring something and it's an administrative one
                    ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, "RestoreTaskSummary_ActiveAdministrativeRestoreWarning", string.Empty);
                    return;
                }
                // Reached only when every check above has passed.
                SendSuggestedDates(loggingContext);
            }
            catch (Exception ex)
            {
                log.LogException(LogLevel.Error, ex);
                ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, string.Empty, string.Empty);
            }
        }

        public void SendSuggestedDates(LoggingContext loggingContext)
        {
            using var log = new MethodLogging(loggingContext, "InformationRequestHelper.SendSuggestedDates");

            try
            {
                List<PointInTimeRestoreDate> dates = new List<PointInTimeRestoreDate>();
                // Restore dates come from the UserInterface/Restore configuration section. If that
                // section or its date list is missing, an empty list is still sent as restorable.
                RestoreSettings restoreConfig = DalvabexConfiguration.GetConfiguration<RestoreSettings>(
                    "UserInterface", 
                    "Restore", 
                    null);
                PointInTimeRestoreDate lastBackupBeforeActivation = null;
                bool smartCheckInDateFound = false;
                if (restoreConfig != null && restoreConfig.RestoreDates!=null)
                {
                    // Read once so that every date is compared against the same instant.
                    DateTime utcNowTime = DateTime.UtcNow;
                    foreach(PointInTimeRestoreDate date in restoreConfig.RestoreDates)
                    {
                        switch(date.DateType)
                        {
                            case SpecificDateType.Specific:
                                {
                                    DateTime dateUtc = date.DateUtc;
                                    // Specific dates are cut to whole minutes and moved one minute
                                    // earlier. Example: 10:30:45 becomes 10:30:00, then 10:29:00.
                                    // MinValue is left as is, since subtracting from it would fall
                                    // below the DateTime range.
                                    DateTime truncatedDateUtc = new DateTime(dateUtc.Year, dateUtc.Month, dateUtc.Day, dateUtc.Hour, dateUtc.Minute, 0, DateTimeKind.Utc);
                                    if(truncatedDateUtc > DateTime.MinValue)
                                    {
                                        truncatedDateUtc = truncatedDateUtc.AddMinutes(-1);
                                    }
                                    PointInTimeRestoreDate resultDate = new PointInTimeRestoreDate(date.DateType, truncatedDateUtc, date.IncludeDeletedFiles, date.IncludeFirstInstanceAfterPointInTimeIfNoInstance);
                                    dates.Add(resultDate);
                                    // Among specific dates already in the past, the latest one is
                                    // kept as the candidate last backup before activation.
                                    if(truncatedDateUtc < utcNowTime)
                                    {
                                        if(lastBackupBeforeActivation == null)
                                        {
                                            lastBackupBeforeActivation = resultDate;
                                        }
                                        else if(truncatedDateUtc > lastBackupBeforeActivation.DateUtc)
                                        {
                                            lastBackupBeforeActivation = resultDate;
                                        }
                                        // Any past date within 14 days sets the flag. The
                                        // candidate is the latest past date, so it is then within
                                        // 14 days as well.
                                        if(new TimeSpan(utcNowTime.Ticks - truncatedDateUtc.Ticks).TotalDays < 14)
                                        {
                                            smartCheckInDateFound = true;
                                        }
                                    }
                                }
                                break;
                            // Date types other than Specific are passed through unchanged.
                            default:
                                dates.Add(date);
                                break;
                        }
                    }
                }

                ConfirmRestorabilityMessage message = new ConfirmRestorabilityMessage(dates)
                {
                    ConfirmationType = RestorabilityConfirmationType.Restorable
                };
                // The last backup date is attached only when a past specific date within 14 days
                // exists.
                if(smartCheckInDateFound && (lastBackupBeforeActivation != null))
                {
                    message.LastBackupBeforeActivation = lastBackupBeforeActivation;
                }
                _brain.InvokeAction(loggingContext, message);
            }
            catch (Exception ex)
            {
                log.LogException(LogLevel.Error, "Unexepected exception ocurred during " + log.MethodContext, ex);
                // On failure, the reply has an empty key and empty text.
                ConfirmRestorabilityMessage.SendNotRestorableMessage(loggingContext, _brain, string.Empty, string.Empty);
            }
        }
        #endregion
    }
}
