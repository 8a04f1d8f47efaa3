/*
 * Repairs the timestamps of a card item's spatial records. It builds one histogram of the gaps
 * between neighbouring records, ranked by frequency. Two corrections then run in order on that
 * same histogram. The first spreads out records that share a timestamp, and the second moves back
 * records that follow their predecessor by exactly 400 ms. Records are changed in place, and the
 * same list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AgGateway.ADAPT.ApplicationDataModel;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;

using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Climate
{
    class ClimateCardFile : ADAPTCardFile
    {
        #region Constructor

        public ClimateCardFile(string key, string fullPath, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory) 
            : base(key, fullPath, data, model, resourceFactory)
        {

        }

        #endregion

        #region Overrides of ADAPTCardFile

        protected override IList<SpatialRecord> PatchSpatialRecords(IList<SpatialRecord> spatialRecords)
        {
            // Each entry is one distinct gap with its count, sorted most common first, so entry 0
            // is the dominant gap.
            var countedTimeDifferences = spatialRecords.Sliding(2)
                .Select(pair => pair[1].Timestamp - pair[0].Timestamp)
                .GroupBy(ts => ts)
                .Select(g => (TimeSpan: g.First(), Count: g.Count()))
                .OrderByDescending(c => c.Count)
                .Select((g, index) => new SpatialRecordTimeDifferenceGroup() { Index = index, TimeSpan = g.TimeSpan, Count = g.Count })
                .ToList();

            PatchTruncatedTimestamps(countedTimeDifferences, spatialRecords);
            // This step sees the histogram built before the first step changed any timestamps,
            // because it is not recomputed.
            PatchMisallocatedTimestamps(countedTimeDifferences, spatialRecords);
            
            return spatialRecords;
        }

        void PatchTruncatedTimestamps(List<SpatialRecordTimeDifferenceGroup> timeDifferenceGroups, IList<SpatialRecord> spatialRecords)
        {
            if (timeDifferenceGroups.Count >= 2)
            {
                if (timeDifferenceGroups[0].TimeSpan == TimeSpan.Zero)
                {
                    // Runs only when the zero gaps and the runner-up gap together exceed 90% of
                    // the record count.
                    if (timeDifferenceGroups[0].Count + timeDifferenceGroups[1].Count > 0.9 * spatialRecords.Count)
                    {
                        // For example, with 80 zero gaps and 19 one-second gaps, round(80/19) is
                        // 4, so countRatio is 5 and numSecondsPer is 0.2. Five records stamped
                        // 12:00:00 then become 12:00:00.0, .2, .4, .6 and .8. Math.Round rounds
                        // halves to even, so 2.5 becomes 2.
                        var countRatio = Math.Round((double)timeDifferenceGroups[0].Count / timeDifferenceGroups[1].Count) + 1;
                        var numSecondsPer = timeDifferenceGroups[1].TimeSpan.TotalSeconds / countRatio;

                        // GroupBy and OrderBy buffer before yielding, so editing timestamps inside
                        // the loop does not regroup anything. Records keep their list order within
                        // a group, and the first record of each group is not moved.
                        foreach (var group in spatialRecords.GroupBy(r=>r.Timestamp).OrderBy(g=>g.Key))
                        {
                            foreach (var (record, index) in group.WithIndex())
                            {
                                record.Timestamp = record.Timestamp.AddSeconds(index * numSecondsPer);
                            }
                        }
                    }
                }
            }
        }
        void PatchMisallocatedTimestamps(List<SpatialRecordTimeDifferenceGroup> timeDifferenceGroups, IList<SpatialRecord> spatialRecords)
        {
            if (timeDifferenceGroups.Count >= 3)
            {
                var bestGroup = timeDifferenceGroups[0];

                // TimeSpan.Milliseconds is only the millisecond part, so a dominant gap of 1.2 s
                // also passes. The top three gaps must cover more than 90% of the record count.
                if (bestGroup.TimeSpan.Milliseconds == 200
                    && timeDifferenceGroups[0].Count + timeDifferenceGroups[1].Count + timeDifferenceGroups[2].Count > 0.9 * spatialRecords.Count)
                {
                    DateTime? lagTimestamp = null;
                    // For example, stamps of 0, 200, 600, 600 and 800 ms become 0, 200, 400, 600
                    // and 800. The third record follows by exactly 400 ms and moves back 200 ms.
                    foreach (var record in spatialRecords)
                    {
                        if (lagTimestamp != null)
                        {
                            if ((record.Timestamp - lagTimestamp.Value).TotalMilliseconds == 400)
                                record.Timestamp = record.Timestamp.AddMilliseconds(-200);
                        }

                        // The lag holds the already adjusted stamp, so each gap is measured from
                        // the corrected predecessor.
                        lagTimestamp = record.Timestamp;
                    }
                }
            }
        }

        /// <summary>
        /// One histogram entry: Index is its rank (0 for the most common), TimeSpan is the gap, and
        /// Count is how many neighbouring pairs have that gap.
        /// </summary>
        private struct SpatialRecordTimeDifferenceGroup
        {
            public int Index;
            public TimeSpan TimeSpan;
            public int Count;
        }

        #endregion
    }
}
