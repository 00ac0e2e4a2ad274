/*
 * Builds the list of scanner interval choices, in minutes, from a user policy setting that has a
 * minimum, a maximum and a default. The constructor stores the policy and builds the list
 * immediately. The build keeps the base intervals that fall within the policy's range, in
 * ascending order, and inserts the default between its two neighbouring base values if it is not a
 * base value itself. The getters then map list indexes to minutes and compare the policy's default
 * and runtime values.
 */
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using System;
using System.Collections.Generic;

namespace ui.brain.Helpers
{
    public class ScannerIntervalChoices
    {
        #region Public

        /// <summary>
        /// Filled once by the constructor and kept in the same ascending order as the base
        /// intervals.
        /// </summary>
        public List<long> ScannerIntervalMinutes { get; private set; } = new List<long>();
        /// <summary>
        /// Set only when the policy default is found among the choices; otherwise it stays 0.
        /// </summary>
        public long RecommendedInterval { get; private set; }

        public ScannerIntervalChoices(LoggingContext loggingContext, UserPolicySetting scannerIntervalPolicy)
        {
            _scannerIntervalPolicy = scannerIntervalPolicy;
            BuildScannerIntervalChoices(loggingContext);
        }
        /// <summary>
        /// An index past the end of the list returns -1 instead of throwing.
        /// </summary>
        public long GetScannerIntervalMinutesFromIndex(int index)
        {
            if (ScannerIntervalMinutes != null &&
                ScannerIntervalMinutes.Count > index)
            {
                return ScannerIntervalMinutes[index];
            }

            return -1;
        }

        public long GetRecommendedIntervalMinutes()
        {
            return _scannerIntervalPolicy.LongDefault;
        }
        public bool RecommendedIntervalIsRuntimeSetting()
        {
            // True when the user's runtime value equals the policy default.
            return _scannerIntervalPolicy.LongDefault == _scannerIntervalPolicy.LongRuntimeSetting;
        }
        public int RuntimeSettingIndex()
        {
            // Returns -1 when the runtime value is not one of the choices.
            return ScannerIntervalMinutes.IndexOf(_scannerIntervalPolicy.LongRuntimeSetting);
        }
        #endregion

        #region Private
        private UserPolicySetting _scannerIntervalPolicy;        
        /// <summary>
        /// Each value is a number of minutes, ending at 7*24*60 = 10080, which is one week. The
        /// loop starts at index 1, so the first entry serves only as the lower neighbour in the
        /// in-between test, and 1 is added once.
        /// </summary>
        private static long[] _BaseIntervals = { 1, 1, 2, 3, 4, 5, 10, 15, 30, 60, 120, 180, 240, 300, 360, 420, 480, 540, 600, 660, 720, 1440, 2880, 7 * 24 * 60 };
        private void BuildScannerIntervalChoices(LoggingContext loggingContext)
        {
            using (MethodLogging ml = new MethodLogging(loggingContext, "ScannerIntervalChoices.BuildScannerIntervalChoices"))
            {
                try
                {
                    // A null policy, a minimum above the maximum, or a default outside the
                    // minimum-maximum range all trigger the replacement below; a null policy is
                    // replaced without a log entry.
                    if (_scannerIntervalPolicy == null ||
                       _scannerIntervalPolicy.LongMinimum > _scannerIntervalPolicy.LongMaximum ||
                       _scannerIntervalPolicy.LongDefault < _scannerIntervalPolicy.LongMinimum ||
                       _scannerIntervalPolicy.LongDefault > _scannerIntervalPolicy.LongMaximum)
                    {
                        if (_scannerIntervalPolicy != null)
                        {
                            ml.Log(LogLevel.Error, "Invalid input for scanner intervals.  Min must be less than max and recommended (default) must be between min and max.", "Defaulting to entire valid range with a default of 15 minutes.");
                        }

                        // The replacement is built from the constants 15, 15, 1 and 10080, which
                        // the log message above describes as the whole valid range with a default
                        // of 15 minutes.
                        _scannerIntervalPolicy = UserPolicySetting.CreateUserPolicySettingLong(UserPolicySettingNames.UserDefinedScanIntervalMins.ToString(), true, false, 15, 15, 1, 7 * 24 * 60);
                    }

                    // For example, with a default of 45 and a range of 1 to 10080, the pair 30 and
                    // 60 brackets 45, so the list runs ..., 30, 45, 60, ... and
                    // RecommendedInterval becomes 45.
                    for (int i = 1; i < _BaseIntervals.Length; ++i)
                    {
                        // the default choice is available as an interval, even if it's not a 'base' interval value
                        if (_BaseIntervals[i - 1] < _scannerIntervalPolicy.LongDefault && _BaseIntervals[i] > _scannerIntervalPolicy.LongDefault)
                        {
                            // This insertion does not check the range, which the validation above
                            // already enforced. A default below 1 or above 10080 has no bracketing
                            // pair and is never inserted.
                            RecommendedInterval = _scannerIntervalPolicy.LongDefault;
                            ScannerIntervalMinutes.Add(_scannerIntervalPolicy.LongDefault);
                        }
                        if (_BaseIntervals[i] >= _scannerIntervalPolicy.LongMinimum && _BaseIntervals[i] <= _scannerIntervalPolicy.LongMaximum)
                        {
                            // A default such as 15 that is itself a base value is added only once,
                            // through this branch.
                            if (_BaseIntervals[i] == _scannerIntervalPolicy.LongDefault)
                            {
                                RecommendedInterval = _scannerIntervalPolicy.LongDefault;
                            }
                            ScannerIntervalMinutes.Add(_BaseIntervals[i]);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception is only logged, so the choices collected up to that point are
                    // kept.
                    ml.LogException(LogLevel.Error, "Unexpected exception while creating scanner interval choices.", e);
                }
            }
        }
        #endregion
    }
}
