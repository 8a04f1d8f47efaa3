// Stand-in for the LandeFen host: TorraNor.GIS.Data editable feature sets (features whose values are set), attribute columns with type, size and unit, copies, and surfaces: square cells over a boundary, each with the values of the zone it lies in; polygonising merges the cells of one value (NetTopologySuite).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetTopologySuite.Operation.Union;
using TorraNor.Geometry;
using TorraNor.Utilities.Data;

namespace TorraNor.GIS.Data
{
    public partial class mpnGISFeatureAttribute
    {
        /// <summary>The value type: double, DateTime or string (a group attribute); null when unknown.</summary>
        public Type Type { get; set; }
        public int MaxLength { get; set; }
        public int Decimals { get; set; }
        /// <summary>The unit of the values, such as "lb/ac"; null when none.</summary>
        public string Unit { get; set; }
        internal mpnGISFeatureSet FeatureSet { get; set; }

        /// <summary>A name a dBase column can have: letters, digits and '_', at most 10 characters.</summary>
        public static string GetValidAttributeName(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? "")
                sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '_');
            string valid = sb.Length > 10 ? sb.ToString(0, 10) : sb.ToString();
            return valid.Length > 0 ? valid : "Value";
        }

        /// <summary>The stand-in keeps no set points (the values a controller was given); there is nothing to clear.</summary>
        public void ClearSetPointData()
        {
        }

        /// <summary>The attribute's numeric values over the features of its set, weighted by their area (each feature counts 1 when it has none).</summary>
        public mpnStats GetStats()
        {
            var stats = new mpnStats();
            foreach (mpnGISFeature feature in (IEnumerable<mpnGISFeature>)FeatureSet ?? Enumerable.Empty<mpnGISFeature>())
            {
                if (feature.GetRawValue(this) is IConvertible value && !(value is string) && !(value is DateTime))
                    stats.Increment(value.ToDouble(null), feature.Geometry is mpnRegion region ? region.Acres : 1d);
            }
            return stats;
        }
    }

    public partial class mpnGISFeatureAttributes
    {
        internal mpnGISFeatureSet Owner { get; set; }

        public mpnGISFeatureAttribute Add(string name, Type type, int maxLength, int decimals, string unit = null)
        {
            var attribute = new mpnGISFeatureAttribute(name, Count) { Type = type, MaxLength = maxLength, Decimals = decimals, Unit = unit, FeatureSet = Owner };
            Add(attribute);
            return attribute;
        }

        /// <summary>Adds a text attribute.</summary>
        public mpnGISFeatureAttribute AddGroupAttribute(string name, int maxLength)
        {
            return Add(name, typeof(string), maxLength, 0);
        }

        /// <summary>Adds an attribute like one of another set.</summary>
        public mpnGISFeatureAttribute Import(mpnGISFeatureAttribute source)
        {
            return Add(source.Name, source.Type, source.MaxLength, source.Decimals, source.Unit);
        }
    }

    public partial class mpnGISFeatureSet : IEnumerable<mpnGISFeature>
    {
        public mpnGISFeatureSet()
        {
            Attributes.Owner = this;
        }

        public int Count => Enumerable.Count(this);

        /// <summary>The union of the features' geometries.</summary>
        public virtual mpnGeometry Geometry => this.Select(f => f.Geometry).Where(g => g != null).Aggregate((mpnGeometry)null, (union, g) => union == null ? g : union.Union(g, false));

        IEnumerator<mpnGISFeature> IEnumerable<mpnGISFeature>.GetEnumerator() => Enumerable.Empty<mpnGISFeature>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<mpnGISFeature>)this).GetEnumerator();
    }

    /// <summary>A feature set whose features take values.</summary>
    public abstract class mpnGISEditableFeatureSet : mpnGISFeatureSet
    {
    }

    public partial class mpnGISVectorFeatureSet
    {
        /// <summary>A new feature without values; add the attributes first.</summary>
        public mpnGISVectorFeature AddFeature(mpnGeometry geometry)
        {
            var feature = new mpnGISVectorFeature(this, geometry, new object[Attributes.Count]);
            _features.Add(feature);
            return feature;
        }
    }

    public partial class mpnGISFeature
    {
        public mpnGISFeatureSet Parent => FeatureSet;

        public object this[mpnGISFeatureAttribute attribute] => GetRawValue(attribute);
    }

    public class mpnGISEditableFeature : mpnGISFeature
    {
        private readonly object[] _values;

        internal mpnGISEditableFeature(mpnGISFeatureSet featureSet, mpnGeometry geometry, object[] values)
            : base(featureSet, geometry, values)
        {
            _values = values;
        }

        public new object this[string name]
        {
            get => base[name];
            set => this[Attributes[name] ?? throw new ArgumentException($"No attribute '{name}'", nameof(name))] = value;
        }

        public new object this[mpnGISFeatureAttribute attribute]
        {
            get => GetRawValue(attribute);
            set => SetRawValue(attribute, value);
        }
    }

    public class mpnGISVectorFeature : mpnGISEditableFeature
    {
        internal mpnGISVectorFeature(mpnGISFeatureSet featureSet, mpnGeometry geometry, object[] values)
            : base(featureSet, geometry, values)
        {
        }
    }

    public static class mpnGISFeatureSetFactory
    {
        /// <summary>An editable copy: the same attributes, geometries and values; a surface's copy is a surface of its cell size.</summary>
        public static mpnGISFeatureSet Copy(mpnGISFeatureSet source)
        {
            var copy = source is mpnGISSurfaceFeatureSet surface ? new mpnGISCartesianSurfaceFeatureSet(surface.Constraint, surface.CellSize) : new mpnGISVectorFeatureSet();
            return CopyInto(copy, source, g => g.ToEnumerable());
        }

        /// <summary>A copy with a feature for each polygon of a multi polygon.</summary>
        public static mpnGISVectorFeatureSet Decompose(mpnGISVectorFeatureSet source)
        {
            return CopyInto(new mpnGISVectorFeatureSet(), source, g => g is mpnRegion region ? region.GetPolygons() : g.ToEnumerable());
        }

        private static mpnGISVectorFeatureSet CopyInto(mpnGISVectorFeatureSet copy, mpnGISFeatureSet source, Func<mpnGeometry, IEnumerable<mpnGeometry>> parts)
        {
            foreach (mpnGISFeatureAttribute attribute in source.Attributes)
                copy.Attributes.Import(attribute);
            foreach (mpnGISFeature feature in source)
            {
                foreach (mpnGeometry part in feature.Geometry == null ? new mpnGeometry[] { null } : parts(feature.Geometry))
                {
                    mpnGISVectorFeature f = copy.AddFeature(part);
                    for (int i = 0; i < copy.Attributes.Count; i++)
                        f[copy.Attributes[i]] = feature.GetRawValue(source.Attributes[i]);
                }
            }
            return copy;
        }
    }

    /// <summary>A raster surface: square cells of <see cref="CellSize"/> meters over its constraint.</summary>
    public abstract partial class mpnGISSurfaceFeatureSet : mpnGISVectorFeatureSet
    {
        protected mpnGISSurfaceFeatureSet(mpnGeometry constraint, double cellSize)
        {
            Constraint = constraint;
            CellSize = cellSize;
        }

        public mpnGeometry Constraint { get; }
        public double CellSize { get; }

        /// <summary>The area the surface covers.</summary>
        public override mpnGeometry Geometry => Constraint;

        /// <summary>Zones of the cells: the cells of one value of the attribute merged into one (multi) polygon.</summary>
        public mpnGISVectorFeatureSet Polygonize(string attributeName)
        {
            var zones = new mpnGISVectorFeatureSet();
            mpnGISFeatureAttribute source = Attributes[attributeName];
            mpnGISFeatureAttribute target = zones.Attributes.Import(source);
            foreach (IGrouping<object, mpnGISFeature> cells in this.Where(f => f.Geometry != null).GroupBy(f => f.GetRawValue(source)))
                zones.AddFeature(mpnGeometry.FromNts(UnaryUnionOp.Union(cells.Select(c => c.Geometry.Nts).ToList())))[target] = cells.Key;
            return zones;
        }
    }

    /// <summary>A surface of cells aligned to longitude and latitude.</summary>
    public class mpnGISCartesianSurfaceFeatureSet : mpnGISSurfaceFeatureSet
    {
        public mpnGISCartesianSurfaceFeatureSet(mpnGeometry boundary, double cellSize)
            : base(boundary, cellSize)
        {
        }
    }

    /// <summary>Fills a surface from a feature set: each cell of the surface's grid whose centre lies in the constraint takes the values of the feature that holds its
    /// centre (the selected attributes, or all when none is selected).</summary>
    public class mpnGISSpatialMerger
    {
        public mpnGISSpatialMerger(mpnGeometry constraint)
        {
            Constraint = constraint;
        }

        public mpnGeometry Constraint { get; }

        public void Merge(mpnGISEditableFeatureSet target, mpnGISFeatureSet source)
        {
            var surface = (mpnGISSurfaceFeatureSet)target;
            mpnGISFeatureAttribute[] taken = source.Attributes.Any(a => a.Selected) ? source.Attributes.Where(a => a.Selected).ToArray() : source.Attributes.ToArray();
            mpnGISFeatureAttribute[] attributes = taken.Select(a => surface.Attributes[a.Name] ?? surface.Attributes.Import(a)).ToArray();
            mpnExtent extent = Constraint.Extent;
            double dx = surface.CellWidth, dy = surface.CellHeight;
            for (double y = extent.MinY; y < extent.MaxY; y += dy)
            {
                for (double x = extent.MinX; x < extent.MaxX; x += dx)
                {
                    var centre = new mpnPoint(x + dx / 2, y + dy / 2);
                    mpnGISFeature zone = Holds(Constraint, centre) ? source.FirstOrDefault(f => Holds(f.Geometry, centre)) : null;
                    if (zone == null)
                        continue;
                    mpnGISVectorFeature cell = surface.AddFeature(mpnGeometry.CreatePolygon(new[] { new mpnPoint(x, y), new mpnPoint(x + dx, y), new mpnPoint(x + dx, y + dy), new mpnPoint(x, y + dy) }, false));
                    for (int i = 0; i < attributes.Length; i++)
                        cell[attributes[i]] = zone.GetRawValue(taken[i]);
                }
            }
        }

        private static bool Holds(mpnGeometry area, mpnPoint point)
        {
            return area is mpnRegion && area.Nts.Contains(point.Nts);
        }
    }
}
