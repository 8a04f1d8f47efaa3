/*
 * Turns one prescription into a KML document string. The constructor turns the free-text crop name
 * and the unit's numerator into the fixed crop and unit enums. AsKinzeKML writes a shared Schema
 * of field names, then one Placemark per feature that has geometry. The first Placemark carries
 * every metadata value; later ones carry only their target rate. Each geometry must be a region,
 * which becomes polygons with outer and inner rings; any other geometry type throws and stops the
 * export.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using TorraNor.Utilities.UOM;
using TorraNor.GIS.Data;
using TorraNor.Geometry;

namespace TorraNor.LandeFen.CardManagers.Kinze
{
    public enum KinzeCrops
    {
        NotListed,
        Corn,
        Soybeans,
        Edible_Beans,
        Cotton,
        Milo,
        Sugar_Beets,
        Sunflowers,
        Canola,
        Wheat
    }

    public enum KinzeRxUnits
    {
        SeedsPerAcre,
        GallonsPerAcre,
        PoundsPerAcre
    }

    public class KinzeRx
    {
        public KinzeRx(string grower, string farm, string field, 
            string crop, string product, int? year, string task, 
            mpnUnits units, mpnGISFeatureSet featureSet, string layerAttribute)
        {
            GrowerName = grower;
            FarmName = farm;
            FieldName = field;
            LayerAttribute = layerAttribute;
            // A null crop gives NotListed. A non-null name that matches none of the checks also
            // stays NotListed, since that is the enum's zero default.
            if (crop != null)
            {
                crop = crop.ToLower();
                // The order of checks matters. "Soybeans" is tested before " bean", so "soybeans"
                // never becomes Edible_Beans. The leading space in " bean" means "dry beans" gives
                // Edible_Beans, while "beans" at the very start of the text matches nothing.
                if (crop.Contains("soybeans"))
                    Crop = KinzeCrops.Soybeans;
                else if (crop.Contains("corn"))
                    Crop = KinzeCrops.Corn;
                else if (crop.Contains(" bean"))
                    Crop = KinzeCrops.Edible_Beans;
                else if (crop.Contains("cotton"))
                    Crop = KinzeCrops.Cotton;
                else if (crop.Contains("sorghum") || crop.Contains("milo"))
                    Crop = KinzeCrops.Milo;
                else if (crop.Contains("sugar") && crop.Contains("beet"))
                    Crop = KinzeCrops.Sugar_Beets;
                else if (crop.Contains("canola"))
                    Crop = KinzeCrops.Canola;
                else if (crop.Contains("wheat"))
                    Crop = KinzeCrops.Wheat;
            }
            else
                Crop = KinzeCrops.NotListed;
            Year = year;
            TaskName = task;
            ProductName = product;
            // Only the numerator of the unit is used. Seed counts map to seeds per acre, liquid
            // volume maps to gallons per acre, and any other numerator falls back to pounds per
            // acre. Rate values are never scaled to match.
            switch( mpnUOM.GetNumerator(units))
            {
                case mpnUnits.SeedWeightMass:
                    Units = KinzeRxUnits.SeedsPerAcre;
                    break;
                case mpnUnits.LiquidVolume:
                    Units = KinzeRxUnits.GallonsPerAcre;
                    break;
                default:
                    Units = KinzeRxUnits.PoundsPerAcre;
                    break;
            }
            FeatureSet = featureSet;
        }

        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        public KinzeCrops Crop { get; set; }
        public string ProductName { get; set; }
        public int? Year { get; set; }
        public string TaskName { get; set; }
        public KinzeRxUnits Units { get; set; }
        public mpnGISFeatureSet FeatureSet { get; set; }
        public string LayerAttribute { get; set; }

        public string AsKinzeKML()
        {
            // The Placemark lambda captures this counter and increments it once per feature with
            // geometry, as the XElement constructor enumerates them in order. So the first such
            // feature gets index 0 and the full set of metadata values.
            var placemarkIndex = 0;
            // LINQ to XML skips null content, so each conditional SimpleField is left out of the
            // Schema when its value is missing.
            XDocument kml = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("kml",
                    new XElement("Document",
                        new XElement("Schema",
                            new XAttribute("name", "schema1"),
                            GrowerName == null ? null : new XElement("SimpleField",
                                new XAttribute("name", "Grower"),
                                new XAttribute("type", "string")
                            ),
                            FarmName == null ? null : new XElement("SimpleField",
                                new XAttribute("name", "Farm"),
                                new XAttribute("type", "string")
                            ),
                            FieldName == null ? null : new XElement("SimpleField",
                                new XAttribute("name", "Field"),
                                new XAttribute("type", "string")
                            ),
                            Crop == KinzeCrops.NotListed ? null : new XElement("SimpleField",
                                new XAttribute("name", "Crop"),
                                new XAttribute("type", "string")
                            ),
                            ProductName == null ? null : new XElement("SimpleField",
                                new XAttribute("name", "Product"),
                                new XAttribute("type", "string")
                            ),
                            !Year.HasValue ? null : new XElement("SimpleField",
                                new XAttribute("name", "Year"),
                                new XAttribute("type", "string")
                            ),
                            new[] { "Operation", "TargetRate", "Units" }.Select(repeatedField =>
                                new XElement("SimpleField",
                                    new XAttribute("name", repeatedField),
                                    new XAttribute("type", "string")
                                )
                            )
                        ),
                        new XElement("Folder",
                            FeatureSet.Where(f => f.Geometry != null).Select(feature =>
                                new XElement("Placemark",
                                    new XElement("ExtendedData",
                                        SchemaDataNode(((mpnGISFeature)feature), placemarkIndex++)
                                    ),
                                    GetMultiGeometryNode(feature.Geometry)
                                )
                            )
                        )
                    )
                )
            );
            // The document is written through an indented XmlTextWriter into memory and read back
            // as a string, so the result keeps the declaration and line breaks.
            using (var memoryStream = new MemoryStream())
            {
                using (var xmlTextWriter = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    kml.WriteTo(xmlTextWriter);
                    // The writer must be flushed before seeking, or bytes still in its buffer
                    // would be missing from the stream.
                    xmlTextWriter.Flush();
                    memoryStream.Flush();
                    // The writer leaves the position at the end of the stream, so it is rewound
                    // before reading. StreamReader detects the UTF-8 byte order mark written by
                    // Encoding.UTF8 and leaves it out of the returned text.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(memoryStream))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// A null value gives a SimpleData element with its name attribute and no text.
        /// </summary>
        private static XElement SimpleDataNode(string name, string value)
        {
            return new XElement("SimpleData",
                new XAttribute("name", name),
                value
            );
        }

        /// <summary>
        /// placemarkIndex 0 gets every metadata value plus the rate and units. Any other index gets
        /// only TargetRate, so later Placemarks rely on the first for grower, field and unit
        /// context.
        /// </summary>
        private XElement SchemaDataNode(mpnGISFeature feature, int placemarkIndex)
        {
            if (placemarkIndex == 0)
                return new XElement("SchemaData",
                    new XAttribute("schemaUrl", "schema1"),
                    SimpleDataNode("Grower", GrowerName),
                    SimpleDataNode("Farm", FarmName),
                    SimpleDataNode("Field", FieldName),
                    Crop == KinzeCrops.NotListed ? null : SimpleDataNode("Crop", Crop.ToString().Replace('_',' ')),
                    SimpleDataNode("Product", ProductName),
                    SimpleDataNode("Year", Year == null ? string.Empty : Year.ToString()),
                    SimpleDataNode("Operation", TaskName),
                    SimpleDataNode("TargetRate", Convert.ToString(feature[LayerAttribute], System.Globalization.CultureInfo.InvariantCulture)),
                    SimpleDataNode("Units", GetKinzeUnitString(Units))
                );
            else
                return new XElement("SchemaData",
                    new XAttribute("schemaUrl", "schema1"),
                    SimpleDataNode("TargetRate", Convert.ToString(feature[LayerAttribute], System.Globalization.CultureInfo.InvariantCulture))
                );
        }

        /// <summary>
        /// Each polygon of the region becomes a Polygon element inside one MultiGeometry.
        /// </summary>
        private static XElement GetMultiGeometryNode(mpnGeometry geometry)
        {
            var region = geometry as mpnRegion;
            if (region != null)
            {
                return new XElement("MultiGeometry",
                    region.GetPolygons().Select(p => GetPolygonNode(p))
                );
            }

            // Every non-region geometry ends up here. The exception leaves AsKinzeKML while the
            // feature sequence is being enumerated, so no partial string is returned.
            throw new ApplicationException("Invalid geometry type for Kinze prescription");
        }

        private static XElement GetPolygonNode(mpnPolygon polygon)
        {
            // The shell becomes outerBoundaryIs and each hole becomes innerBoundaryIs, in the
            // order the holes are listed.
            return new XElement("Polygon",
                LinearRingNode(polygon.Shell, false),
                polygon.Holes.Select(hole => LinearRingNode(hole, true))
            );
        }

        private static XElement LinearRingNode(mpnLinearRing ring, bool inner)
        {
            // Each point is written as X,Y,0 followed by a space, with the invariant culture. For
            // example, (-93.5, 41.25) becomes "-93.5,41.25,0 ", so the coordinate text ends with a
            // trailing space.
            return new XElement(inner ? "innerBoundaryIs" : "outerBoundaryIs",
                new XElement("LinearRing",
                    new XElement("coordinates",
                        string.Join(string.Empty,
                            ring.Select(pt => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},0 ", pt.X, pt.Y))
                        )
                    )
                )
            );
        }

        private static string GetKinzeUnitString(KinzeRxUnits units)
        {
            // PoundsPerAcre and any value outside the enum both give "lb/ac".
            switch (units)
            {
                case KinzeRxUnits.SeedsPerAcre:
                    return "sds/ac";
                case KinzeRxUnits.GallonsPerAcre:
                    return "gal/ac";
                case KinzeRxUnits.PoundsPerAcre:
                default:
                    return "lb/ac";
            }

        }

    }
}
