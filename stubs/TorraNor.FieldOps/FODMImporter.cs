// Stand-in for the LandeFen host: TorraNor.FieldOps.FODMImport, the importer of the FODM tables a monitor driver exports.
// It reads the plain XML form the README documents: <FODM> holding <OpRegion>s with their properties, products, sensors and sites.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TorraNor.FieldOps.FCD;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.FieldOps.FODMImport
{
    public class mpnFODMImporter
    {
        private readonly mpnFieldOpRow _fieldOp;

        public mpnFODMImporter(mpnFieldOpRow fieldOp)
        {
            _fieldOp = fieldOp;
        }

        /// <summary>Adds the file's op regions, with their sites, to the field op.</summary>
        public void ImportFODMTablesFromFile(string path)
        {
            foreach (XElement region in XDocument.Load(path).Root.Elements("OpRegion"))
            {
                var opRegion = new mpnOpRegionRow(Guid.NewGuid().ToString(), (string)region.Attribute("Task"))
                {
                    Name = (string)region.Attribute("Name"),
                    SrcTaskName = (string)region.Attribute("Task"),
                    SrcCropName = (string)region.Attribute("Crop"),
                    MonitorModel = (string)region.Attribute("Monitor"),
                };
                opRegion.SrcName = opRegion.Name;
                foreach (XElement property in region.Elements("Property"))
                    opRegion.TaskPropertyUses.Add(new mpnTaskPropertyUseRow { Name = (string)property.Attribute("Name"), Value = (string)property.Attribute("Value") });
                foreach (XElement product in region.Elements("Product"))
                {
                    var cardProduct = new mpnCardProduct((string)product.Attribute("Name"), (string)product.Attribute("Name"))
                    {
                        Type = Enum.Parse<mpnProductType>((string)product.Attribute("Type") ?? "Unspecified"),
                    };
                    opRegion.ProductUses.Add(new mpnProductUseRow { Name = cardProduct.Name, SrcName = cardProduct.Name, Resource = cardProduct, SrcQuantity = (double?)product.Attribute("Quantity") ?? 0d });
                }
                foreach (XElement sensor in region.Elements("Sensor"))
                    opRegion.SensorValues.Add(new mpnSensorValueRow { Name = (string)sensor.Attribute("Name"), FCDIndex = opRegion.SensorValues.Count });

                var stats = opRegion.SensorValues.Select(v => new mpnStats()).ToList();
                foreach (XElement site in region.Elements("Site"))
                {
                    mpnFCDSites.FCDSite fcdSite = opRegion.FCD.NewSite();
                    DateTimeOffset time = DateTimeOffset.Parse((string)site.Attribute("Time"), CultureInfo.InvariantCulture);
                    fcdSite.UTC = (time - mpnCardFile.UnixEpochDate).TotalSeconds;
                    fcdSite.Latitude = (double)site.Attribute("Lat");
                    fcdSite.Longitude = (double)site.Attribute("Lon");
                    fcdSite.Duration = (double?)site.Attribute("Duration") ?? 1d;
                    fcdSite.Width = (double)site.Attribute("Width");
                    fcdSite.Distance = (double)site.Attribute("Distance");
                    fcdSite.Heading = (double?)site.Attribute("Heading") ?? 0d;
                    fcdSite.Engaged = fcdSite.Mappable = (bool?)site.Attribute("Engaged") ?? true;
                    fcdSite.Pass = (int?)site.Attribute("Pass") ?? 1;
                    double[] values = ((string)site.Attribute("Values") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    for (int i = 0; i < values.Length && i < stats.Count; i++)
                    {
                        fcdSite[i] = values[i];
                        stats[i].Increment(values[i], fcdSite.Width * fcdSite.Distance);
                    }
                    if (opRegion.StartTime == null || time < opRegion.StartTime)
                        opRegion.StartTime = time;
                    if (opRegion.EndTime == null || time > opRegion.EndTime)
                        opRegion.EndTime = time;
                    opRegion.Acres += mpnUOMConverter.ConvertUnits(fcdSite.Width * fcdSite.Distance, mpnUnits.SquareCentimeters, mpnUnits.Acres);
                }
                for (int i = 0; i < stats.Count; i++)
                    opRegion.SensorValues[i].Value = opRegion.SensorValues[i].SrcValue = stats[i].WeightedAverage;
                foreach (mpnProductUseRow productUse in opRegion.ProductUses)
                {
                    productUse.Acres = productUse.SrcArea = opRegion.Acres;
                    productUse.SrcAreaUnit = "ac";
                    productUse.SrcRate = opRegion.Acres > 0 ? productUse.SrcQuantity / opRegion.Acres : 0d;
                }
                _fieldOp.OpRegions.Add(opRegion);
            }
        }
    }
}

namespace TorraNor.FieldOp.FODMImport
{
    /// <summary>The importer where the older SDK has it.</summary>
    public class mpnFODMImporter : TorraNor.FieldOps.FODMImport.mpnFODMImporter
    {
        public mpnFODMImporter(TorraNor.FieldOps.mpnFieldOpRow fieldOp)
            : base(fieldOp)
        {
        }
    }
}
