/*
 * Reads the features of a coverage shapefile in file order, skipping those without geometry, and
 * merges each run of consecutive features that share a timestamp into one record. A record unions
 * the geometries and sums the per-feature acres. It takes pass, elevation and speed from its first
 * feature and fills any that are zero from later features. Before a record is yielded, its
 * geometry has spikes removed, holes removed when it is a region, and is simplified. A record
 * whose geometry becomes null is dropped. Only neighbours merge, so timestamps A, A, B, A give
 * three records.
 */
using System;
using System.Collections.Generic;
using Lanvolio.Shapefile.Net;
using TorraNor.Geometry;
using AppliedCardFile = TorraNor.LandeFen.CardManagers.Trimble.AppliedCardFile;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    using Shapefile = Lanvolio.Shapefile.Net.Shapefile;

    class CoverageFeature
    {
        public static IEnumerable<CoverageFeature> GetAll(Shapefile coverage)
        {
            using (var enumerator = coverage.GetEnumerator())
            {
                // An empty file yields nothing. Leading features without geometry are skipped
                // because the constructor reads Geometry.Acres.
                if (!enumerator.MoveNext()) { yield break; }
                var f = enumerator.Current;
                while (f.Geometry == null)
                {
                    if (!enumerator.MoveNext()) { yield break; }
                    f = enumerator.Current;
                }
                var cov = new CoverageFeature(f);
                while (enumerator.MoveNext())
                {
                    f = enumerator.Current;
                    if (f.Geometry == null) { continue; }
                    // Combine refuses a feature whose timestamp differs, which closes the current
                    // record and starts a new one from that feature.
                    if (!cov.Combine(f))
                    {
                        cov.FinalizeGeometry();
                        if (cov.Geometry != null) { yield return cov; }
                        cov = new CoverageFeature(f);
                    }
                }
                // The last open record is finalized and yielded after the loop ends.
                cov.FinalizeGeometry();
                if (cov.Geometry != null) { yield return cov; }
            }
        }

        public List<Shapefile.Feature> Features { get; } = new List<Shapefile.Feature>();
        public DateTime Timestamp { get; }
        public mpnGeometry Geometry { get; private set; }
        public int Pass { get; private set; }
        public double Elevation { get; private set; }
        public double Speed { get; private set; }
        public double Acres { get; private set; }

        private CoverageFeature(Shapefile.Feature f)
        {
            Timestamp = AppliedCardFile.CoverageFile.GetDateTime(f);
            this.Geometry = f.Geometry;
            Pass = AppliedCardFile.CoverageFile.GetPass(f);
            Elevation = AppliedCardFile.CoverageFile.GetElevation(f);
            Speed = AppliedCardFile.CoverageFile.GetSpeed(f);
            // Acres starts from the first feature's own area; Combine then adds each later
            // feature's area rather than measuring the merged geometry.
            Acres = this.Geometry.Acres;
            Features.Add(f);
        }

        private bool Combine(Shapefile.Feature f)
        {
            // Timestamps must match exactly as DateTime values.
            if (AppliedCardFile.CoverageFile.GetDateTime(f) != Timestamp) { return false; }
            this.Geometry = this.Geometry.Union(f.Geometry, false);
            // A zero value is treated as unset and is filled from the first later feature that
            // reports a value.
            if (Pass == 0) { Pass = AppliedCardFile.CoverageFile.GetPass(f); }
            if (Elevation == 0) { Elevation = AppliedCardFile.CoverageFile.GetElevation(f); }
            if (Speed == 0) { Speed = AppliedCardFile.CoverageFile.GetSpeed(f); }
            Acres += f.Geometry.Acres;
            Features.Add(f);
            return true;
        }

        private void FinalizeGeometry()
        {
            // Each cleanup step may return null, which is checked before the next step so that
            // nothing is called on a null geometry.
            this.Geometry = this.Geometry.RemoveSpikes();
            if (this.Geometry == null) { return; }
            if (this.Geometry is mpnRegion r)
            {
                this.Geometry = r.RemoveHoles(mpnGeometry.MinRegionResultM2);
            }
            if (this.Geometry == null) { return; }
            this.Geometry = GeometrySimplifier.Simplify(this.Geometry);
        }
    }
}
