// Stand-in for the LandeFen host: TorraNor.Utilities.Xml helpers over System.Xml.
using System.Xml;

namespace TorraNor.Utilities.Xml
{
    public static class mpnXmlDocUtils
    {
        /// <summary>The attribute's value, or <paramref name="defaultValue"/> when the node has none.</summary>
        public static string GetAttributeValue(XmlNode node, string name, string defaultValue)
        {
            return node?.Attributes?[name]?.Value ?? defaultValue;
        }

        /// <summary>The element's text as a T (invariant culture), or <paramref name="defaultValue"/> when it is missing or not one.</summary>
        public static T GetTextValue<T>(XmlElement element, T defaultValue)
        {
            if (element == null)
                return defaultValue;
            try
            {
                return (T)System.Convert.ChangeType(element.InnerText.Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (System.Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>The text of the element the path selects, as a T, or <paramref name="defaultValue"/>.</summary>
        public static T GetChildTextValue<T>(XmlNode node, string xpath, T defaultValue, XmlNamespaceManager nsManager)
        {
            return GetTextValue(node.SelectSingleNode(xpath, nsManager) as XmlElement, defaultValue);
        }
    }
}
