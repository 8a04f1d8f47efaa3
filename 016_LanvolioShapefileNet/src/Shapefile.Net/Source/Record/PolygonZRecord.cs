/*
 * Represents one polygon record with Z and M values, held as raw record bytes, as ring coordinate
 * lists with Z, or as a region geometry. Each property fills its cache on first access, preferring
 * the bytes when present and otherwise deriving from whichever other form is set. The byte
 * constructor serves reading, while the second constructor builds a record from a region plus Z
 * and M data. ExtendBounds folds this record's extents into shared accumulators, and Write emits
 * the box, part starts, XY pairs, Z block and M block in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorraNor.Geometry;
using System.Linq;
using TorraNor.Utilities;

// Note that a shapefile may validly contain a mix of two-, three-, and four-
// dimensional geometries, and this class must be used when writing (at least
// one of) the four-dimensional geometries (since reading and writing must be
// lossless).

namespace Lanvolio.Shapefile.Net
{
    public class PolygonZRecord : ShapeRecord
    {
        /// <summary>
        /// Runs once, when the type is first accessed, and registers Read as the factory for
        /// PolygonZ records.
        /// </summary>
        static PolygonZRecord()
        {
            RegisterSubclass ( ShapeType.PolygonZ, Read );
        }
        
        private static PolygonZRecord Read( int recordNumber, int length, byte[] data )
        {
            return new PolygonZRecord ( recordNumber, length, data );
        }
        
        
// Order: Box, Parts, XY, Z, M
        
        
        private BoundingBox boundingBox;
        /// <summary>
        /// Prefers the stored bytes, whose box starts at offset 0; without bytes it uses the
        /// region's extent, and only then computes a 2D box over all ring points.
        /// </summary>
        public BoundingBox BoundingBox =>
            boundingBox ?? ( boundingBox =
                !data.IsNullOrEmpty () ?
                    BoundingBox.Read ( data, 0 ) :
                polygon != null ?
                    new BoundingBox ( polygon.Extent ) :
                    BoundingBox.Compute ( Coords.SelectMany( list => list ).To2D() )
            );
        
        private IList<IList<(double X, double Y, double Z)>> coords;
        /// <summary>
        /// Rings read from the bytes start at offset 32, past the box; when built from a region
        /// every point gets Z 0.0, since the region supplies only X and Y.
        /// </summary>
        public IList<IList<(double X, double Y, double Z)>> Coords =>
            coords ?? ( coords =
                !data.IsNullOrEmpty () ?
                    ShapeUtil.ReadPolylineZCoords ( data, 32, -1, -1 ).ToList () :
                polygon.GetPolygons ().SelectMany ( p => p.Rings )
                    .Select ( r => (IList<(double X, double Y, double Z)>) r.Select ( pt => ( pt.X, pt.Y, 0.0 ) ).ToList () ).ToList ()
            );
        
        private mpnRegion polygon;
        /// <summary>
        /// Checks the coords field rather than the Coords property, so building the polygon never
        /// triggers a read through Coords: a single ring goes to the one-ring overload, several
        /// rings to the list overload, and with neither it reads from the bytes.
        /// </summary>
        public mpnRegion Polygon =>
            polygon ?? ( polygon =
                coords != null ?
                    coords.Count == 1 ?
                        ShapeUtil.ToPolygon ( coords[0] ) :
                        ShapeUtil.ToPolygon ( coords ) :
                    ShapeUtil.ReadPolygon ( data, 32, -1, -1 )
            );

        private Range zRange;
        /// <summary>
        /// Without bytes, an empty point set gives the range 0 to 0; otherwise the range is the
        /// minimum and maximum Z over all rings, so Z values 2, 5, 3 give 2 to 5.
        /// </summary>
        public Range ZRange =>
            zRange ?? ( zRange =
                !data.IsNullOrEmpty () ?
                    ShapeUtil.ReadFirstRange ( data ) :
                !Coords.SelectMany ( list => list ).Any () ?
                    new Range ( 0.0, 0.0 ) :
                    new Range ( Coords.SelectMany ( list => list ).Min ( pt => pt.Z ), Coords.SelectMany ( list => list ).Max ( pt => pt.Z ) )
            );
        
        private Range mRange;
        public Range MRange =>
            mRange ?? ( mRange =
                !data.IsNullOrEmpty () ?
                    ShapeUtil.ReadSecondRange ( data ) :
                    ShapeUtil.NoRange
            );
        
        private IList<double> mValues;
        /// <summary>
        /// Without bytes, fills one -1.1e+39 per point, counted over the region's rings if a region
        /// is set, else over Coords; ExtendBounds skips this value.
        /// </summary>
        public IList<double> MValues =>
            mValues ?? ( mValues =
                !data.IsNullOrEmpty () ?
                    ShapeUtil.ReadSecondValues ( data ).ToList () :
                polygon != null ?
                    Enumerable.Repeat ( -1.1e+39, polygon.GetPolygons ().SelectMany( p => p.Rings ).SumCount() ).ToList () :
                    Enumerable.Repeat ( -1.1e+39, Coords.SumCount () ).ToList ()
            );
        
        public override ShapeType ShapeType => ShapeType.PolygonZ;

        public override mpnGeometry Geometry => Polygon;
        
        public PolygonZRecord ( int recordNumber, int length, byte[] data ) : base ( recordNumber, length, data )
        {
        }
        
        public PolygonZRecord ( int recordNumber, int length, BoundingBox boundingBox, mpnRegion polygon, Range zRange, IList<double> zValues, Range mRange, IList<double> mValues ) : base ( recordNumber, length, ShapeUtil.NoData )
        {
            this.boundingBox = boundingBox;
            this.polygon = polygon;
            this.zRange = zRange;
            this.mRange = mRange;
            this.mValues = mValues;
            // getZ hands out the Z values in order across all rings; once the list is exhausted it
            // replaces itself with a constant 0.0, so 3 values and 5 points give Z values z0, z1,
            // z2, 0, 0.
            var i = 0;
            Func<double> getZ = null;
            getZ = zValues == null ?
                (Func<double>) ( () => 0.0 ) :
                () => {
                    if ( i == zValues.Count ) {
                        getZ = () => 0.0;
                        return 0.0;
                    }
                    return zValues[ i++ ];
                };
            // ToList forces evaluation inside the constructor, so getZ is consumed in ring order
            // while the captured i and zValues are still live.
            coords = polygon
                .GetPolygons ()
                .SelectMany ( p => p.Rings )
                .Select ( r => (IList<(double X, double Y, double Z)>) r.Select ( pt => ( pt.X, pt.Y, getZ () ) ).ToList () )
                .ToList ();
        }

        protected override object GetCoords () => Coords;
        
        /// <summary>
        /// The lowercase parameters shadow the fields and are the caller's accumulators, while the
        /// capitalized properties are this record's own values.
        /// </summary>
        public override void ExtendBounds ( BoundingBox boundingBox, Range zRange, Range mRange )
        {
            // With no box and no region, the points themselves supply both the XY and the Z
            // extents.
            if ( BoundingBox.IsEmpty && polygon == null ) {
                foreach ( var list in Coords ) {
                    foreach ( var pt in list ) {
                        boundingBox.Extend ( pt.X, pt.Y );
                        zRange.Extend ( pt.Z );
                    }
                }
            } else {
                if ( !BoundingBox.IsEmpty ) {
                    boundingBox.Extend ( BoundingBox );
                } else {
                    boundingBox.Extend ( polygon.Extent );
                }
                if ( !ZRange.IsEmpty ) {
                    zRange.Extend ( ZRange );
                } else {
                    foreach ( var list in coords ) {
                        foreach ( var pt in list ) {
                            zRange.Extend ( pt.Z );
                        }
                    }
                }
            }
            // A null MRange makes this test false, so the values are scanned instead, each one
            // other than -1.1e+39 widening the range.
            if ( !MRange?.IsEmpty ?? false ) {
                mRange.Extend ( MRange );
            }
            else if ( !MValues.IsNullOrEmpty () ) {
                foreach ( var val in MValues ) {
                    if ( val != -1.1e+39 ) {
                        mRange.Extend ( val );
                    }
                }
            }
        }
        
        public override void Write ( Stream w )
        {
            // Start indices carry the total point count as a trailing entry: rings of 3 and 4
            // points give [0, 3, 7], so pointCount is 7 and [0, 3] is written as the part array.
            var coordCounts = Coords.Counts ().GetStartIndices ().ToList ();
            
            var flattened = Coords.Flatten ();
            var count = Coords.Count;
            var pointCount = coordCounts[ coordCounts.Count - 1 ]; coordCounts.RemoveAt ( coordCounts.Count - 1 );
            // The written box is recomputed from the XY points rather than taken from the cached
            // BoundingBox.
            var bbox = BoundingBox.Compute ( flattened.To2D () );
            var zs = new List<double> ();

            base.Write ( w );

            bbox.Write ( w );
            w.Write ( count );
            w.Write ( pointCount );
            coordCounts.Write ( w );

            // Z values are collected during the XY pass because all XY pairs must precede the Z
            // block.
            foreach ( var coord in flattened ) {
                var (x, y, z) = coord;
                w.Write ( x );
                w.Write ( y );
                zs.Add ( z );
            }
            // Requires at least one point, since Min and Max throw on an empty list.
            w.Write ( zs.Min () );
            w.Write ( zs.Max () );
            zs.Write ( w );

            MRange.Write ( w );
            MValues.Write ( w );
        }
    }
}
