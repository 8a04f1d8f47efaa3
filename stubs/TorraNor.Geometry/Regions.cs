// Stand-in for the LandeFen host: TorraNor.Geometry regions: polygons with a shell and holes, and multi polygons.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace TorraNor.Geometry
{
    public abstract partial class mpnRegion : mpnGeometry
    {
        public abstract IEnumerable<mpnPolygon> GetPolygons();

        /// <summary>The region without its holes smaller than <paramref name="minimumSquareMeters"/>.</summary>
        public mpnRegion RemoveHoles(double minimumSquareMeters)
        {
            List<mpnPolygon> polygons = GetPolygons()
                .Select(p => new mpnPolygon(p.Shell, p.Holes.Where(h => SquareMeters(Factory.CreatePolygon((LinearRing)h.Nts)) >= minimumSquareMeters)))
                .ToList();
            return polygons.Count == 1 ? (mpnRegion)polygons[0] : CreateMultiPolygon(polygons);
        }
    }

    public class mpnPolygon : mpnRegion, GeoAPI.Geometries.IPolygon
    {
        internal mpnPolygon(mpnLinearRing shell, IEnumerable<mpnLinearRing> holes)
        {
            Shell = shell;
            Holes = holes.ToArray();
        }

        public mpnLinearRing Shell { get; }
        public IList<mpnLinearRing> Holes { get; }
        public IEnumerable<mpnLinearRing> Rings => new[] { Shell }.Concat(Holes);
        GeoAPI.Geometries.ILineString GeoAPI.Geometries.IPolygon.ExteriorRing => Shell;
        GeoAPI.Geometries.ILineString[] GeoAPI.Geometries.IPolygon.InteriorRings => Holes.ToArray();

        public override mpnGeographyType Type => mpnGeographyType.Polygon;

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreatePolygon((LinearRing)Shell.Nts, Holes.Select(h => (LinearRing)h.Nts).ToArray());
        }

        public override IEnumerable<mpnPolygon> GetPolygons()
        {
            yield return this;
        }
    }

    public class mpnMultiPolygon : mpnRegion, IEnumerable<mpnPolygon>
    {
        private readonly mpnPolygon[] _polygons;

        internal mpnMultiPolygon(IEnumerable<mpnPolygon> polygons)
        {
            _polygons = polygons.ToArray();
        }

        public int Count => _polygons.Length;

        public override mpnGeographyType Type => mpnGeographyType.MultiPolygon;

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreateMultiPolygon(_polygons.Select(p => (Polygon)p.Nts).ToArray());
        }

        public override IEnumerable<mpnPolygon> GetPolygons() => _polygons;

        public IEnumerator<mpnPolygon> GetEnumerator() => GetPolygons().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
