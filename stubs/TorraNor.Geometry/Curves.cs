// Stand-in for the LandeFen host: TorraNor.Geometry curves: line strings (read-only lists of points), linear rings, line segments and multi line strings.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NetTopologySuite.Geometries;

namespace TorraNor.Geometry
{
    public abstract class mpnCurve : mpnGeometry
    {
        public abstract IEnumerable<mpnLineString> GetLineStrings();
    }

    public class mpnLineString : mpnCurve, IList<mpnPoint>, GeoAPI.Geometries.ILineString
    {
        private readonly IList<mpnPoint> _points;

        internal mpnLineString(IEnumerable<mpnPoint> points)
        {
            _points = new ReadOnlyCollection<mpnPoint>(points.ToArray());
        }

        public override mpnGeographyType Type => mpnGeographyType.LineString;

        public mpnPoint StartPoint => _points[0];
        public mpnPoint EndPoint => _points[_points.Count - 1];

        protected Coordinate[] Coordinates => _points.Select(p => new Coordinate(p.X, p.Y)).ToArray();

        GeoAPI.Geometries.ICoordinate[] GeoAPI.Geometries.ILineString.Coordinates => _points.ToArray();

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreateLineString(Coordinates);
        }

        public override IEnumerable<mpnLineString> GetLineStrings()
        {
            yield return this;
        }

        #region IList (read-only)

        public int Count => _points.Count;
        public bool IsReadOnly => true;
        public mpnPoint this[int index] { get => _points[index]; set => _points[index] = value; }
        public int IndexOf(mpnPoint item) => _points.IndexOf(item);
        public void Insert(int index, mpnPoint item) => _points.Insert(index, item);
        public void RemoveAt(int index) => _points.RemoveAt(index);
        public void Add(mpnPoint item) => _points.Add(item);
        public void Clear() => _points.Clear();
        bool ICollection<mpnPoint>.Contains(mpnPoint item) => _points.Contains(item);
        public void CopyTo(mpnPoint[] array, int arrayIndex) => _points.CopyTo(array, arrayIndex);
        public bool Remove(mpnPoint item) => _points.Remove(item);
        public IEnumerator<mpnPoint> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion
    }

    /// <summary>A closed line string, the shell or a hole of a polygon.</summary>
    public class mpnLinearRing : mpnLineString
    {
        internal mpnLinearRing(IEnumerable<mpnPoint> points) : base(points) { }

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreateLinearRing(Coordinates);
        }

        /// <summary>Whether the area the ring bounds holds the geometry.</summary>
        public bool Contains(mpnGeometry g)
        {
            return Factory.CreatePolygon((LinearRing)Nts).Contains(g.Nts);
        }
    }

    public class mpnLineSegment : mpnGeometry
    {
        internal mpnLineSegment(mpnPoint a, mpnPoint b)
        {
            A = a;
            B = b;
        }

        public mpnPoint A { get; }
        public mpnPoint B { get; }

        public override mpnGeographyType Type => mpnGeographyType.LineString;

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreateLineString(new[] { new Coordinate(A.X, A.Y), new Coordinate(B.X, B.Y) });
        }
    }

    public class mpnMultiLineString : mpnCurve, IEnumerable<mpnLineString>
    {
        private readonly mpnLineString[] _lineStrings;

        internal mpnMultiLineString(IEnumerable<mpnLineString> lineStrings)
        {
            _lineStrings = lineStrings.ToArray();
        }

        public int Count => _lineStrings.Length;

        public override mpnGeographyType Type => mpnGeographyType.MultiLineString;

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreateMultiLineString(_lineStrings.Select(l => (LineString)l.Nts).ToArray());
        }

        public override IEnumerable<mpnLineString> GetLineStrings() => _lineStrings;

        public IEnumerator<mpnLineString> GetEnumerator() => GetLineStrings().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
