/*
 * Turns a field's variety feature set into a GS4 variety-locator table. The constructor copies the
 * features, finds the variety column and records every other column. PrepareLayer then matches
 * each distinct variety value to a seed product and crop, adds eleven GS4 string columns and fills
 * them on every feature. Finally it drops all the original columns. OutputFeatureSet holds the
 * result, which GS4ShapefileExporter writes out.
 */
using System.Collections.Generic;
using System.Linq;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Geometry;
using TorraNor.GIS;
using TorraNor.GIS.Data;
using Grower = TorraNor.LandeFen.CardManager.Exporter.Grower;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    //name;id;parent;description
    //PRDCT_ERID;product erid;varier;The Unique Product ERID;80
    //PRDCT_NAME;product name;variet;The Unique Product Name;60
    //INPUT_TYPE;input type;variet;Input Type desired;1=APPLCD-MIXED,2=APPLCD-LIQ,4=APPLCD-SOLID,20=SEED-CORN,21=SEED-SOYBEAN,22=SEED-COTTON,23=GUIDE-ROW-CY 
    //CROP_ID;crop id;variet;The ID for the crop of the product;0-SOYBEAN,1-CORN,2-COTTON,3-PEANUT,255-NA,99-CASS 
    //CLIENT;client name;option;Name of the Client work was done for;-1
    //CLNT_ERID;client erid;option;Client ERID looked up,inserted if not there;80
    //FARM;farm name;option;Name of farm under a client;60
    //FARM_ERID;farm erid;option;Farm ERID looked up or new one inserted; 80
    //FIELD;field name;option;Field a product was applied to-updated if same as mixed name;60
    //FIELD_ERID;field erid;option;Field ERID looked up or inserted;80
    //YEAR;year;option;Year calendar the coverage applied;10

    public class GS4VarietyLocatorLayer 
    {
        public const string ColumnProductID = "PRDCT_ERID";  //Product Id (e.g.{ DC405A624-2120 - 492D - 8C6C - ECB5EA7B9188}.)
        public const string ColumnProductName = "PRDCT_NAME";//Product Name
        public const string ColumnInputType = "INPUT_TYPE";
        public const string ColumnCropID = "CROP_ID";
        public const string ColumnGrower = "CLIENT";
        public const string ColumnGrowerID = "CLNT_ERID";
        public const string ColumnFarm = "FARM";
        public const string ColumnFarmID = "FARM_ERID";
        public const string ColumnField = "FIELD";
        public const string ColumnFieldID = "FIELD_ERID";
        public const string ColumnYear = "YEAR";

        public GS4VarietyLocatorLayer(mpnGISFeatureSet featureSet, IEnumerable<Product> allVarieties, Grower grower, Farm farm, Field field, int year)
        {
            Grower = grower;
            Farm = farm;
            Field = field;
            Year = year;
            AllVarieties = allVarieties.ToList();
            OutputFeatureSet = mpnGISFeatureSetFactory.Copy(featureSet) as mpnGISEditableFeatureSet;
            // The lookups are exact-case and tried in the order VARIETY, variety, Variety; a
            // column spelled any other way is not found.
            VarietyAttribute = OutputFeatureSet.Attributes["VARIETY"] ?? OutputFeatureSet.Attributes["variety"] ?? OutputFeatureSet.Attributes["Variety"];
            // This list is taken before PrepareLayer adds columns, so it contains only the source
            // columns other than the variety one.
            ExtraneousAttributes = OutputFeatureSet.Attributes.Where(a => a != VarietyAttribute).ToList();
        }

        private static List<mpnGISFeatureAttribute> GetGS4VarietyLocatorAttributes()
        {
            return new List<mpnGISFeatureAttribute>
                       {
                           GetAttribute(ColumnProductID), 
                           GetAttribute(ColumnProductName),
                           GetAttribute(ColumnInputType),
                           GetAttribute(ColumnCropID),
                           GetAttribute(ColumnGrower),
                           GetAttribute(ColumnGrowerID),
                           GetAttribute(ColumnFarm),
                           GetAttribute(ColumnFarmID),
                           GetAttribute(ColumnField),
                           GetAttribute(ColumnFieldID),
                           GetAttribute(ColumnYear),
                       };
        }

        private static mpnGISFeatureAttribute GetAttribute(string name)
        {
            // Every GS4 column is a string attribute built with the same 40, 0 arguments, so
            // numeric values such as the year are stored as text.
            return new mpnGISFeatureAttribute(name, typeof (string), 40, 0);
        }

        internal void PrepareLayer()
        {
            var crops = new GSCrops();

            // A set is used so each distinct variety value is looked up once; the dictionaries
            // below would throw on a repeated key.
            var varietyNames = new HashSet<string>();
            OutputFeatureSet.ToList().ForEach(f => varietyNames.Add((string)f[VarietyAttribute]));

            // look for varieties from the product list
            var dictionary = new Dictionary<string, Product>();
            var dictionaryCrop = new Dictionary<string, GSCrop>();
            foreach (var varietyName in varietyNames)
            {
                var name = varietyName;
                // The text after the first colon is the product name used for matching, compared
                // ignoring case: 'Brand: P1234' matches a product named P1234. The dictionaries
                // stay keyed by the full original value.
                if (varietyName.Contains(':'))
                {
                    var index = varietyName.IndexOf(":", System.StringComparison.Ordinal);
                    name = varietyName.Substring(index + 1, varietyName.Length - index - 1).Trim();
                }
                var product = AllVarieties.FirstOrDefault(v => v.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
                dictionary.Add(varietyName, product);
                // A variety with no matching product, or whose product has neither a seed crop
                // name nor a commodity name, maps to the None crop.
                var theCropName = (product != null) ? (product.SeedCrop?.Name ?? product.SeedCrop?.CommodityName) : null;
                dictionaryCrop.Add(varietyName, theCropName != null ? crops.TextToGSCrop(theCropName) : crops.TextToGSCrop("None"));

            }
           
            // just add the columns for the logfile GS4 source (all seed)
            OutputFeatureSet.Attributes.AddRange(GetGS4VarietyLocatorAttributes());

            foreach (var feature in OutputFeatureSet)
            {
                var gs4Feature = (mpnGISEditableFeature)feature;

                // An unmatched variety gets an empty Guid as its ID and keeps its own text as the
                // product name. IDs use the braced B format.
                gs4Feature[ColumnProductID] = (dictionary[(string)gs4Feature[VarietyAttribute.Name]]?.Key ?? System.Guid.Empty).ToString("B");  
                gs4Feature[ColumnProductName] = dictionary[(string)gs4Feature[VarietyAttribute.Name]]?.Name ?? (string)gs4Feature[VarietyAttribute.Name]; 
                // CROP_ID takes the GS2ID of the crop chosen above.
                gs4Feature[ColumnCropID] = dictionaryCrop[(string)gs4Feature[VarietyAttribute.Name]].GS2ID;
                gs4Feature[ColumnGrower] = Grower.Name;
                gs4Feature[ColumnGrowerID] = Grower.Key.ToString("B");
                gs4Feature[ColumnFarm] = Farm.Name;
                gs4Feature[ColumnFarmID] = Farm.Key.ToString("B");
                gs4Feature[ColumnField] = Field.Name;
                gs4Feature[ColumnFieldID] = Field.Key.ToString("B");
                gs4Feature[ColumnYear] = Year.ToString();
            }

            // Columns are removed only after all values are written, leaving just the GS4 columns
            // added above.
            ExtraneousAttributes.ForEach(ea =>
            {
                OutputFeatureSet.Attributes.Remove(ea);
            });

            // The variety column is not in ExtraneousAttributes, so it is removed separately here.
            OutputFeatureSet.Attributes.Remove(VarietyAttribute);
        }
       
        public Grower Grower { get; set; }
        public Farm Farm { get; set; }
        public Field Field { get; set; }
        public int Year { get; set; }

        public mpnGISFeatureAttribute VarietyAttribute { get; set; }
        public List<mpnGISFeatureAttribute> ExtraneousAttributes { get; set; }

        public List<Product> AllVarieties { get; set; }
        public mpnGISEditableFeatureSet OutputFeatureSet { get; set; }
    }
}
