// Stand-in for the LandeFen host: TorraNor.GIS.Data vector feature sets, their features and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorraNor.Geometry;

namespace TorraNor.GIS.Data
{
    public partial class mpnGISFeatureAttribute
    {
        public mpnGISFeatureAttribute(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; set; }
        public int Index { get; }
    }

    /// <summary>The attribute columns of a feature set; names match without regard to case, as in a dBase table.</summary>
    public partial class mpnGISFeatureAttributes : List<mpnGISFeatureAttribute>
    {
        /// <summary>The attribute of that name, or null.</summary>
        public mpnGISFeatureAttribute this[string name] => this.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name)
        {
            return this[name] != null;
        }
    }

    public partial class mpnGISFeatureSet
    {
        public mpnGISFeatureAttributes Attributes { get; } = new mpnGISFeatureAttributes();
    }

    public partial class mpnGISVectorFeatureSet : mpnGISEditableFeatureSet, IEnumerable<mpnGISFeature>, IDisposable
    {
        private readonly List<mpnGISFeature> _features = new List<mpnGISFeature>();

        public new int Count => _features.Count;
        public mpnGISFeature this[int index] => _features[index];

        public mpnGISFeature AddFeature(mpnGeometry geometry, object[] values)
        {
            var feature = new mpnGISFeature(this, geometry, values);
            _features.Add(feature);
            return feature;
        }

        public IEnumerator<mpnGISFeature> GetEnumerator() => _features.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public partial class mpnGISFeature
    {
        private object[] _values;

        internal mpnGISFeature(mpnGISFeatureSet featureSet, mpnGeometry geometry, object[] values)
        {
            FeatureSet = featureSet;
            Geometry = geometry;
            _values = values;
        }

        public mpnGISFeatureSet FeatureSet { get; }
        public mpnGeometry Geometry { get; }
        public mpnGISFeatureAttributes Attributes => FeatureSet.Attributes;

        /// <summary>The value of the attribute of that name, or null when there is none.</summary>
        public object this[string name] => Attributes[name] is mpnGISFeatureAttribute attribute ? GetRawValue(attribute) : null;

        /// <summary>The value as the file holds it.</summary>
        public object GetRawValue(mpnGISFeatureAttribute attribute)
        {
            return attribute.Index < _values.Length ? _values[attribute.Index] : null;
        }

        /// <summary>The value as a number where it is one (null as 0).</summary>
        public object GetAdjustedValue(mpnGISFeatureAttribute attribute)
        {
            object value = GetRawValue(attribute);
            return value is IConvertible && !(value is string) && !(value is DateTime) || value == null ? Convert.ToDouble(value) : value;
        }
    }
}
