// Stand-in for the LandeFen host: TorraNor.Utilities.Xml helpers over System.Xml.
using System.Xml;

namespace TorraNor.Utilities.Xml
{
    public static class mpnXmlDocUtils
    {
        /// <summary>The attribute's value, or <paramref name="defaultValue"/> when the element has none.</summary>
        public static string GetAttributeValue(XmlElement element, string name, string defaultValue)
        {
            return element != null && element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
        }
    }
}
