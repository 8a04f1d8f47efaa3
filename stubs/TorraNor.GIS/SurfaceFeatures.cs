// Stand-in for the LandeFen host: TorraNor.GIS.Data, a surface's cell as the writers take it by column and row (mpnGISSurfaceFeature), the extent of a feature set, attributes added to a set that has features, and the selection of attributes.
using System;
using TorraNor.Geometry;

namespace TorraNor.GIS.Data
{
    /// <summary>A cell of a surface: its type and values.</summary>
    public class mpnGISSurfaceFeature
    {
        private readonly mpnGISFeature _cell;

        private mpnGISSurfaceFeature(mpnGISFeature cell)
        {
            _cell = cell;
        }

        public mpnSurfaceCellType CellType => _cell.CellType;
        public object this[string name] => _cell[name];

        /// <summary>The cell a surface gives by column and row; null where it has none.</summary>
        public static implicit operator mpnGISSurfaceFeature(mpnGISFeature cell)
        {
            return cell == null ? null : new mpnGISSurfaceFeature(cell);
        }
    }

    public partial class mpnGISFeatureSet
    {
        /// <summary>The extent of the features; null when there are none.</summary>
        public virtual mpnExtent Extent => Geometry?.Extent;
    }

    public partial class mpnGISFeature
    {
        /// <summary>Sets the value, making room for attributes added to the set after the feature.</summary>
        internal void SetRawValue(mpnGISFeatureAttribute attribute, object value)
        {
            if (attribute.Index >= _values.Length)
                Array.Resize(ref _values, Math.Max(attribute.Index + 1, FeatureSet.Attributes.Count));
            _values[attribute.Index] = value;
        }
    }

    public partial class mpnGISFeatureAttribute
    {
        public bool Selected { get; set; }
    }

    public partial class mpnGISFeatureAttributes
    {
        /// <summary>Adds an attribute of values of any type.</summary>
        public mpnGISFeatureAttribute Add(string name)
        {
            return Add(name, null, 0, 0);
        }
    }
}
