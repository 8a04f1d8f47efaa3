using log4net;
using TorraNor.Geometry;
using TorraNor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Lanvolio.Shapefile.Net;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    using Shapefile = Lanvolio.Shapefile.Net.Shapefile;

    /// <summary>
    /// The features that share one timestamp and machine, with one feature per section when
    /// sections are present.
    /// </summary>
    internal class DfoSite
    {
        public List<Shapefile.Feature> Features { get; }
        /// <summary>
        /// This is the timestamp of all the features for the site
        /// </summary>
        public DateTime Timestamp { get; }
        public int MachineID { get; }
        public DfoSite(List<Shapefile.Feature> features, DateTime timestamp, int machineID)
        {
            Features = features;
            Timestamp = timestamp;
            MachineID = machineID;
        }

        /// <summary>
        /// Features sharing a section collapse to that section's widest width, times
        /// unitConversion.
        /// </summary>
        public Dictionary<int, double> GetSectionWidths(double unitConversion) =>
            Features.GroupBy(f => FieldOperationsCardFile.GetSection(f)).ToDictionary(
                g => g.Key, g => g.Max(FieldOperationsCardFile.GetWidth) * unitConversion);
        /// <summary>
        /// Groups only adjacent features, so input must already be ordered by machine and time.
        /// Timestamps are compared as raw IsoTime objects with Object.Equals.
        /// </summary>
        public static IEnumerable<DfoSite> GetSites(Shapefile data)
        {
            if (data.Count == 0)
                yield break;
            var feature = data[0];
            var quality = FieldOperationsCardFile.GetSection(feature);
            var features = new List<Shapefile.Feature> { feature };
            object time = feature["IsoTime"];
            var machine = FieldOperationsCardFile.GetMachine(feature);
            bool useAppRate = false;
            // if there's an AppliedRate column present and its value is not null for any record
            if (data.Any(d => d.Contains("AppliedRate") && d["AppliedRate"] != null)) { useAppRate = true; }
            for (int i = 1; i < data.Count; ++i)
            {
                feature = data[i];
                var q = FieldOperationsCardFile.GetSection(feature);
                object t = feature["IsoTime"];
                var m = FieldOperationsCardFile.GetMachine(feature);

                // especially for spraying, the "app" file appears to be a file where rows are stated explicitly by rate
                // and in these cases where we clearly have no rate we should not be passing back these values
                if (!useAppRate || !feature.Contains("AppliedRate") || feature["AppliedRate"] != null)
                {
                    if (Object.Equals(t, time) && Object.Equals(m, machine))
                    {
                        features.Add(feature);
                    }
                    else
                    {
                        // The timestamp is converted only when a site is emitted. A value
                        // Convert.ToDateTime can't handle throws here.
                        yield return new DfoSite(features, Convert.ToDateTime(time), machine);
                        features = new List<Shapefile.Feature> { feature };
                        time = t;
                        machine = m;
                    }
                }
            }
            // Final portion of shape data flushed at end of the loop
            yield return new DfoSite(features, Convert.ToDateTime(time), machine);
        }
    }

    internal static class Extensions
    {
        public static double ToDouble(this object o) => Convert.ToDouble(o);
        public static int ToInt32(this object o) => Convert.ToInt32(o);
        public static DateTime ToDateTime(this object o) => Convert.ToDateTime(o);
    }

}
