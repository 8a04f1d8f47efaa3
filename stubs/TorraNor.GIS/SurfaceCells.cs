// Stand-in for the LandeFen host: TorraNor.GIS.Data surface cells by column and row: the grid the spatial merger lays over a surface's constraint (cells of CellSize meters from its south-west corner), and whether a cell lies in the field.
using System;
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using TorraNor.Geometry;

namespace TorraNor.GIS.Data
{
    public enum mpnSurfaceCellType
    {
        InField,
        OutOfField,
        Exterior = OutOfField,
        NoData = OutOfField,
        Edge = OutOfField,
        Skip = OutOfField,
    }

    public abstract partial class mpnGISSurfaceFeatureSet
    {
        private Dictionary<(int, int), mpnGISFeature> _cells;
        private int _cellsIndexed = -1;

        /// <summary>Cell height in degrees of latitude.</summary>
        internal double CellHeight => CellSize / mpnGeometry.MetersPerDegree;

        /// <summary>Cell width in degrees of longitude, at the middle latitude of the constraint.</summary>
        internal double CellWidth => CellHeight / Math.Cos((Constraint.Extent.MinY + Constraint.Extent.MaxY) / 2 * Math.PI / 180);

        public int NumXCells => (int)Math.Ceiling(Constraint.Extent.XSpan / CellWidth - 1e-9);
        public int NumYCells => (int)Math.Ceiling(Constraint.Extent.YSpan / CellHeight - 1e-9);

        /// <summary>The extent of the grid: from the south-west corner of the constraint, whole cells.</summary>
        public override mpnExtent Extent
        {
            get
            {
                mpnExtent constraint = Constraint.Extent;
                return new mpnExtent(new Envelope(constraint.MinX, constraint.MinX + NumXCells * CellWidth, constraint.MinY, constraint.MinY + NumYCells * CellHeight));
            }
        }

        /// <summary>The cell of that column (from the west) and row (from the south), or null where the surface has none.</summary>
        public mpnGISFeature this[int x, int y]
        {
            get
            {
                if (_cells == null || _cellsIndexed != Count)
                {
                    mpnExtent constraint = Constraint.Extent;
                    _cells = new Dictionary<(int, int), mpnGISFeature>();
                    foreach (mpnGISFeature cell in this)
                    {
                        mpnExtent extent = cell.Geometry.Extent;
                        _cells[((int)Math.Round((extent.MinX - constraint.MinX) / CellWidth), (int)Math.Round((extent.MinY - constraint.MinY) / CellHeight))] = cell;
                    }
                    _cellsIndexed = Count;
                }
                return _cells.TryGetValue((x, y), out mpnGISFeature found) ? found : null;
            }
        }
    }

    public partial class mpnGISFeature
    {
        /// <summary>For a cell of a surface: in the field when its centre lies in the surface's constraint.</summary>
        public mpnSurfaceCellType CellType
        {
            get
            {
                if (!(FeatureSet is mpnGISSurfaceFeatureSet surface) || Geometry == null)
                    return mpnSurfaceCellType.InField;
                mpnPoint centre = Geometry.Centroid;
                return surface.Constraint.Nts.Covers(centre.Nts) ? mpnSurfaceCellType.InField : mpnSurfaceCellType.OutOfField;
            }
        }
    }
}
