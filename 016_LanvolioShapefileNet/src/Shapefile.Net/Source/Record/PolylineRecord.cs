/*
 * Represents one two-dimensional polyline record, held as raw record bytes, per-part XY coordinate
 * lists, or a curve geometry, each derived lazily from the others on first access. Registration
 * also lets curve, line string and multi line string geometries be turned into records through
 * FromGeometry, which sizes the record with GetLineStringLength. ExtendBounds merges the record's
 * box into a caller's box. Write picks its layout source from the kind of curve before emitting
 * box, counts, part starts and points.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System;
using TorraNor.Geometry;
using TorraNor.Utilities;

// Most cursory implementation: does not assume anything about which kinds of
// dimensionality might be present in single shapefile

namespace Lanvolio.Shapefile.Net
{
    public class PolylineRecord : ShapeRecord
    {
        static PolylineRecord()
        {
            // Besides the byte factory, the subtypes list and FromGeometry let a curve-type
            // geometry be converted into a Polyline record.
            RegisterSubclass (
                ShapeType.Polyline,
                Read,
                subtypes: new mpnGeographyType[] {
                    mpnGeographyType.Curve,
                    mpnGeographyType.LineString,
                    mpnGeographyType.MultiLineString
                },
                fromGeometry: FromGeometry
            );
        }

        /// <summary>
        /// Counts come from the curve only when either argument is negative; the size grows by 2
        /// per part and 8 per point, so 2 parts and 10 points give 26 + 4 + 80 = 110.
        /// </summary>
        private static int GetLineStringLength ( mpnCurve c, int numParts = -1, int numPoints = -1 )
        {
            if ( numParts < 0 || numPoints < 0 ) {
                var counts = c.GetCounts ();
                numParts = counts.Item1;
                numPoints = counts.Item2;
            }
            return 26 + 2 * numParts + 8 * numPoints;
        }

        private static PolylineRecord Read ( int recordNumber, int length, byte[] data )
        {
            return new PolylineRecord ( recordNumber, length, data );
        }

        /// <summary>
        /// The record number is 0 and the box is left null so that BoundingBox derives it later;
        /// any geometry that is not a curve throws.
        /// </summary>
        private static PolylineRecord FromGeometry ( mpnGeometry g )
        {
            if ( g is mpnCurve ls ) {
                return new PolylineRecord ( 0, GetLineStringLength ( ls ), null, ls );
            }
            throw new InvalidOperationException ( "Only curve geometries can be used to create polyline records." );
        }

// Order: Box, Parts, Points

        private BoundingBox boundingBox;
        /// <summary>
        /// Prefers the bytes, then the curve's extent, and only then a box computed over the
        /// flattened coordinates.
        /// </summary>
        public BoundingBox BoundingBox =>
            boundingBox ?? ( boundingBox =
                !data.IsNullOrEmpty () ?
                    BoundingBox.Read ( data, 0 ) :
                lineString != null ?
                    new BoundingBox ( lineString.Extent ) :
                    BoundingBox.Compute ( Coords.Flatten() )
            );
        
        private IList<IList<(double X, double Y)>> coords;
        /// <summary>
        /// A set curve wins over the bytes; bytes are read from offset 32 on, past the box.
        /// </summary>
        public IList<IList<(double X, double Y)>> Coords =>
            coords ?? ( coords =
                lineString != null ?
                    lineString.ToCoordLists ().ToList () :
                    ShapeUtil.ReadPolylineCoords ( data, 32, -1, -1 ).ToList ()
            );
        
        private mpnCurve lineString;
        /// <summary>
        /// Uses the coords field rather than Coords to avoid mutual recursion; one part gives a
        /// line string, several give a multi line string, and with no cached lists it reads from
        /// the bytes.
        /// </summary>
        public mpnCurve LineString =>
            lineString ?? ( lineString =
                coords != null ?
                    coords.Count == 1 ?
                        ShapeUtil.ToLineString ( coords[0] ) :
                        ShapeUtil.ToMultiLineString ( coords ) :
                    ShapeUtil.ReadPolyline ( data, 32, -1, -1 )
            );

        public override ShapeType ShapeType => ShapeType.Polyline;

        public override mpnGeometry Geometry => LineString;
        
        public PolylineRecord ( int recordNumber, int length, byte[] data ) : base ( recordNumber, length, data )
        {
        }
        
        public PolylineRecord ( int recordNumber, int length, BoundingBox boundingBox, mpnCurve lineString ) : base ( recordNumber, length, ShapeUtil.NoData )
        {
            this.boundingBox = boundingBox;
            this.lineString = lineString;
        }

        protected override object GetCoords() => Coords;
        
        /// <summary>
        /// The boundingBox parameter is the caller's accumulator and shadows the field, while
        /// BoundingBox is this record's own box.
        /// </summary>
        public override void ExtendBounds ( BoundingBox boundingBox, Range zRange, Range mRange )
        {
            if ( !BoundingBox.IsEmpty ) {
                boundingBox.Extend ( BoundingBox );
            } else if ( lineString != null ) {
                boundingBox.Extend ( lineString.Extent );
            } else {
                boundingBox.Extend ( BoundingBox.Compute ( Coords.Flatten () ) );
            }
        }
        
        public override void Write ( Stream w )
        {
            IList<int> partCounts;
            IEnumerable<(double X, double Y)> flattened;
            int count, pointCount;
            BoundingBox bbox;
            // Switching on the field means a record read from bytes, whose curve was never built,
            // uses the Coords branch.
            switch ( lineString ) {
                case mpnLineString ls:
                    // One line string is a single part starting at index 0, expressed by a
                    // one-element zeroed array.
                    partCounts = new int [ 1 ];
                    flattened = ls.ToCoords ();
                    count = 1;
                    pointCount = ls.Count;
                    bbox = new BoundingBox ( ls.Extent );
                    break;
                case mpnMultiLineString mls:
                    // Parts of 4, 4 and 2 points give [0, 4, 8, 10], so count is 3, pointCount is
                    // 10 and [0, 4, 8] is written.
                    partCounts = mls.GetLineStrings ().Counts ().GetStartIndices ().ToList ();
                    flattened = mls.GetLineStrings ().SelectMany ( ShapeUtil.ToCoords);
                    count = partCounts.Count - 1;
                    pointCount = partCounts[ count ];
                    partCounts.RemoveAt ( count );
                    bbox = new BoundingBox ( mls.Extent );
                    break;
                default:
                    partCounts = Coords.Counts ().GetStartIndices ().ToList ();
                    flattened = Coords.Flatten ();
                    count = Coords.Count;
                    pointCount = partCounts[ partCounts.Count - 1 ]; partCounts.RemoveAt ( partCounts.Count - 1 );
                    bbox = BoundingBox.Compute ( flattened );
                    break;
            }

            // The base record's output comes first, then the body in Box, Parts, Points order.
            base.Write ( w );

            bbox.Write ( w );
            w.Write ( count );
            w.Write ( pointCount );
            partCounts.Write ( w );
            flattened.Write ( w );
        }
    }
}
