/*
 * Turns an export request into a folder tree of shapefiles and text files. Initialize prepares the
 * Export and sets and creates the AgGPS and Data Dictionary folders under OutputPath. Execute then
 * writes, for each field, a boundary shapefile and an empty position file under
 * AgGPS/Data/grower/farm/field, writes a Products.txt list, and writes one shapefile per
 * prescription under AgGPS/Prescriptions. Initialize must run before Execute, because it is the
 * only place the folder paths are assigned, and Path.Combine throws on a null path. Prescriptions
 * with mass-unit attributes are written from an edited copy whose mass values are scaled by 0.001.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Geometry;
using TorraNor.GIS;
using TorraNor.Utilities;
using UOM = TorraNor.Utilities.UOM;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    public class TrimbleCardExporter : ICardExporter
    {
        public TrimbleCardExporter(string outputPath, Export export = null)
        {
            OutputPath = outputPath;
            // A null export is replaced with a new Export, so Export is never null after
            // construction.
            Export = export ?? new Export();
        }

        public Export Export { get; private set; }
        public string OutputPath { get; private set; }

        private const string AG_GPS_FOLDER_NAME = "AgGPS";
        private const string DICTIONARY_FOLDER_NAME = "Data Dictionary";
        private const string DATA_FOLDER_NAME = "Data";
        private string _agGpsFolder;
        private string _dictionaryFolder;

        public string AgGPSFolder { get { return _agGpsFolder; } }
        /// <summary>
        /// Complete does no work and only returns empty diagnostics.
        /// </summary>
        public mpnDiagnostics Complete() => new mpnDiagnostics();

        public mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();

            CreateGrowers(diagnostics);
            CreateProducts();
            var rxPath = Path.Combine(AgGPSFolder, "Prescriptions");
            foreach (var rx in Export.Prescriptions)
            {
                // A supplied DesiredFileName is rewritten into a full path under Prescriptions, so
                // "north.shp" becomes OutputPath/AgGPS/Prescriptions/north.shp. Without one, the
                // prescription name plus ".shp" is used, or the first attribute's product name if
                // the name is empty; First() throws when such a prescription has no attributes.
                if (rx.DesiredFileName != null)
                {
                    rx.DesiredFileName = Path.Combine(rxPath, rx.DesiredFileName);
                }
                else
                {
                    //default to prescription name
                    rx.DesiredFileName = Path.Combine(rxPath, rx.Name.IsNotNullOrEmpty()
                        ? rx.Name + ".shp"
                        : rx.Attributes.First().Product.Name + ".shp");
                }
                // The prescription object now carries the absolute path that CreatePrescription
                // writes to.
                CreatePrescription(rx);
            }

            return diagnostics;
        }

        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            var diagnostics = new mpnDiagnostics();

            this.Export.Initialize(requestIsPrepopulated);

            _agGpsFolder = Path.Combine(OutputPath, AG_GPS_FOLDER_NAME);
            // Directory.CreateDirectory does nothing when the folder already exists, so calling
            // Initialize again does not fail.
            Directory.CreateDirectory(_agGpsFolder);
            _dictionaryFolder = Path.Combine(OutputPath, DICTIONARY_FOLDER_NAME);
            Directory.CreateDirectory(_dictionaryFolder);

            return diagnostics;
        }

        /// <summary>
        /// Returns a map from every grower, farm and field key to its folder path. Dictionary.Add
        /// throws if any key appears twice across the whole catalog.
        /// </summary>
        internal Dictionary<System.Guid, string> CreateGrowers(mpnDiagnostics diagnostics)
        {
            var dictionary = new Dictionary<System.Guid, string>();

            var dataFolder = Path.Combine(_agGpsFolder, DATA_FOLDER_NAME);
            Directory.CreateDirectory(dataFolder);

            const string BUSINESS_NAME = "Business";
            const string FARM_NAME = "Farm";
            const string FIELD_NAME = "Field";
            const string CROP_NAME = "Crop";
            const string AREA_NAME = "Area";

            foreach (var grower in Export.ResourceCatalog.Growers)
            {
                // Growers whose names give the same valid file name end up sharing one folder.
                var growerFolder = Path.Combine(dataFolder, grower.Name.AsValidFilename(true));
                Directory.CreateDirectory(growerFolder);
                dictionary.Add(grower.Key, growerFolder);

                foreach (var farm in grower.Farms)
                {
                    var farmFolder = Path.Combine(growerFolder, farm.Name.AsValidFilename(true));
                    Directory.CreateDirectory(farmFolder);
                    dictionary.Add(farm.Key, farmFolder);

                    foreach (var field in farm.Fields)
                    {
                        var fieldFolder = Path.Combine(farmFolder, field.Name.AsValidFilename(true));
                        // The field folder is not created here; WriteBoundaryFiles creates it
                        // before writing into it.
                        dictionary.Add(field.Key, fieldFolder);

                        var geometry = field.BoundaryGeometry;
                        var fieldName = field.Name;
                        // Each field gets its own feature set holding exactly one boundary
                        // feature, with columns defined by CreateBoundaryFeatureset.
                        var fs = CreateBoundaryFeatureset();
                        var f = fs.AddFeature(geometry);
                        f[BUSINESS_NAME] = grower.Name;
                        f[FARM_NAME] = farm.Name;
                        f[FIELD_NAME] = fieldName;
                        // The crop comes from the field's source object when it is a crop zone
                        // row; otherwise a placeholder text is stored.
                        f[CROP_NAME] = field.SourceObject is mpnResourceDataSet.CropZoneRow cropZone ? cropZone.Name : "<Enter Crop>";
                        // A field with no boundary geometry gets an area of 0.
                        f[AREA_NAME] = geometry?.Acres ?? 0d;

                        WriteBoundaryFiles(fieldFolder, geometry, fs);

                    }
                }
            }
            return dictionary;
        }

        private static void WriteBoundaryFiles(string folder, mpnGeometry geometry, mpnGISVectorFeatureSet fs)
        {
            Directory.CreateDirectory(folder);
            mpnShapefileWriter.Write(Path.Combine(folder, "Boundary.shp"), fs);

            // With no geometry the centroid falls back to (0, 0). The invariant-culture F9 format
            // turns longitude -97.5 and latitude 40.25 into the file name
            // "-97.500000000E40.250000000N0H.pos".
            var centroid = geometry?.Centroid ?? mpnGeometry.CreatePoint(0, 0);
            string inPath = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F9}E{1:F9}N0H.pos", centroid.Longitude, centroid.Latitude);
            // The file is created empty and the stream is closed at once; only the file name
            // carries the position.
            using (File.Create(Path.Combine(folder, inPath)))
            { }
        }

        /// <summary>
        /// The attribute names here must match the keys CreateGrowers assigns. The four text
        /// columns are limited to 32 characters, and Area is a double in acres with width 10 and 2
        /// decimals.
        /// </summary>
        private static mpnGISVectorFeatureSet CreateBoundaryFeatureset()
        {
            const string BUSINESS_NAME = "Business";
            const string FARM_NAME = "Farm";
            const string FIELD_NAME = "Field";
            const string CROP_NAME = "Crop";
            const string AREA_NAME = "Area";

            var fs = new mpnGISVectorFeatureSet();
            fs.Attributes.AddGroupAttribute(BUSINESS_NAME, maxLength: 32);
            fs.Attributes.AddGroupAttribute(FARM_NAME, maxLength: 32);
            fs.Attributes.AddGroupAttribute(FIELD_NAME, maxLength: 32);
            fs.Attributes.AddGroupAttribute(CROP_NAME, maxLength: 32);
            fs.Attributes.Add(AREA_NAME, typeof(double), maxLength: 10, decimals: 2, unit: "acre");
            return fs;
        }

        internal void CreateProducts()
        {
            // Products.txt holds a "[Material]" header line followed by one product name per line.
            var filePath = Path.Combine(_dictionaryFolder, "Products.txt");

            var sb = new StringBuilder();
            sb.AppendLine("[Material]");
            foreach (var product in Export.ResourceCatalog.Products)
            {
                sb.AppendLine(product.Name);
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        internal static void CreatePrescription(Rx rx)
        {
            var fs = rx.SourceFeatureSet;

            // An attribute counts as mass when it has a unit string whose parsed unit has mass as
            // its numerator.
            var massAttributes = rx.SourceFeatureSet.Attributes.Where(a => a.Unit.IsNotNullOrEmpty() && TorraNor.Utilities.UOM.mpnUOM.GetUOM(a.Unit).Numerator == mpnUnits.MASS).ToList();
            if (massAttributes.Any())
            {
                // Edits go to the result of mpnGISFeatureSetFactory.Copy rather than to
                // rx.SourceFeatureSet.
                var copy = mpnGISFeatureSetFactory.Copy(rx.SourceFeatureSet) as mpnGISEditableFeatureSet;

                // Three decimals keep the scaled values readable; for example, 150 becomes 0.15
                // and would show as 0.15 rather than being cut to fewer places.
                massAttributes.ForEach(a => copy.Attributes[a.Name].Decimals = 3);
                foreach (mpnGISEditableFeature f in copy)
                {
                    foreach (var a in massAttributes)
                    {
                        // Each mass value is multiplied by 0.001, so 250 becomes 0.25.
                        f[a.Name] = (double)f[a.Name] * 0.001;
                    }
                }
                fs = copy;
            }

            mpnShapefileWriter.Write(rx.DesiredFileName, fs);
            // The set actually written, scaled or original, is recorded as the prescription's
            // output.
            rx.AddOutput(fs);
        }
    }
}
