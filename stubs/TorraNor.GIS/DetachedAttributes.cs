// Stand-in for the LandeFen host: TorraNor.GIS.Data, attributes made before they are added to a set, and adding them.
using System;
using System.Collections.Generic;

namespace TorraNor.GIS.Data
{
    public partial class mpnGISFeatureAttribute
    {
        /// <summary>An attribute of no set yet; <see cref="mpnGISFeatureAttributes.AddRange"/> adds one like it to a set.</summary>
        public mpnGISFeatureAttribute(string name, Type type, int maxLength, int decimals)
            : this(name, -1)
        {
            Type = type;
            MaxLength = maxLength;
            Decimals = decimals;
        }
    }

    public partial class mpnGISFeatureAttributes
    {
        /// <summary>Adds an attribute like each of those given, after the set's own.</summary>
        public new void AddRange(IEnumerable<mpnGISFeatureAttribute> attributes)
        {
            foreach (mpnGISFeatureAttribute attribute in attributes)
                Import(attribute);
        }
    }
}
