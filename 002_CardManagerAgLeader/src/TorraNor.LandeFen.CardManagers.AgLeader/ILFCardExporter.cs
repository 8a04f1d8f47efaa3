/*
 * Exports growers, farms, fields, products and prescriptions into AgLeader Insight files through
 * the InsightAuxComponent classes. The expected order is Initialize, then Execute, then Complete.
 * Initialize creates the output folder and the name dictionaries and checks that the boundary
 * component can be created. Execute writes one .iby boundary per field and the .irx prescription
 * files. Complete writes AgLeader.msf, looking up the field names and boundary file names that
 * Execute recorded. If the component check fails, Execute and Complete skip their work, and each
 * prescription layer stores its rates as indexes into a Rates table of at most 254 values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using InsightAuxComponent;
using log4net;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS;
using TorraNor.GIS.Data;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    public class ILFCardExporter : LandeFen.CardManager.Exporter.ICardExporter
    {
        /// <summary>
        /// Set only when creating ALInsightBoundaryClass fails in Initialize; once true, Execute
        /// and Complete return empty diagnostics without writing anything.
        /// </summary>
        private bool _isFODDMissing;
        /// <summary>
        /// Maps a field key to the .iby file name written for it; WriteMSFFile reads it for each
        /// FileItem path, and CreateField uses it to detect name clashes.
        /// </summary>
        private Dictionary<Guid, string> _boundaryFileNames;
        /// <summary>
        /// Maps a field key to the underscored, 20-character field name used in its boundary file,
        /// which is reused as the Field Name in the MSF file.
        /// </summary>
        private Dictionary<Guid, string> _fieldNames;
        /// <summary>
        /// Counter inserted into clashing .irx names; all calls on this instance share it, so
        /// successive clashes get 0, 1, 2 and so on.
        /// </summary>
        private int _duplicateFileNameIndex;

        /// <summary>
        /// The log
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     Initializes a new instance of the <see cref="ILFCardExporter"/> class.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        /// <param name="export">An existing Export</param>
        public ILFCardExporter(string outputPath, LandeFen.CardManager.Exporter.Export export = null)
        {
            OutputPath = outputPath;
            Export = export ?? new LandeFen.CardManager.Exporter.Export();
        }

        /// <summary>
        ///     Gets the Export
        /// </summary>
        public LandeFen.CardManager.Exporter.Export Export { get; private set; }

        /// <summary>
        ///     Gets the output path.
        /// </summary>
        /// <value>
        ///     The output path.
        /// </value>
        public string OutputPath { get; private set; }

        /// <summary>
        /// When true, each prescription attribute gets its own ALInsightPrescriptionClass and .irx
        /// file; when false, all attributes of one prescription become layers of a single file.
        /// </summary>
        internal bool MultiFile { get; set; }

        /// <summary>
        ///     Complete any pending export writes
        /// </summary>
        public mpnDiagnostics Complete()
        {
            var diagnostics = new mpnDiagnostics();
            // The MSF file depends on the dictionaries filled by Initialize and Execute; without
            // them, the field lookups throw, and the exception is reported here as a Critical
            // diagnostic.
            if (!_isFODDMissing)
            {
                try
                {
                    WriteMSFFile();
                }
                catch (Exception e)
                {
                    diagnostics.Add(mpnDiagnosticType.Critical, "Error Writing MSF File", string.Empty, string.Empty, e);
                }
            }
            return diagnostics;
        }

        /// <summary>
        ///     Generates the export files to the output path
        /// </summary>
        public mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();
            if (!_isFODDMissing)
            {
                // One try covers the boundaries and all prescriptions, so the first exception
                // stops the remaining files and is reported as a single Critical diagnostic.
                try
                {
                    CreateDomains();

                    foreach (var rx in Export.Prescriptions)
                    {
                        CreateRx(rx);
                    }
                }
                catch (Exception e)
                {
                    diagnostics.Add(mpnDiagnosticType.Critical, "Error Writing IRX File(s)", string.Empty, string.Empty, e);
                }
            }
            return diagnostics;
        }

        /// <summary>
        ///     Initializes the Export
        /// </summary>
        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            Export.Initialize(requestIsPrepopulated);

            _boundaryFileNames = new Dictionary<Guid, string>();
            _fieldNames = new Dictionary<Guid, string>();

            // Reset to multi-file output on every Initialize, so a single-file setting has to be
            // made after this call.
            MultiFile = true;

            var diagnostics = new mpnDiagnostics();

            // create folder
            try
            {
                Directory.CreateDirectory(OutputPath);

                try
                {
                    // The instance is discarded; creating it only shows whether the Insight
                    // component can be constructed.
                    new ALInsightBoundaryClass();
                }
                catch (Exception e)
                {
                    // The flag is set before rethrowing, so the outer catch still records a
                    // Critical diagnostic while the later stages are skipped.
                    _isFODDMissing = true;
                    _logger.Error("Exception caught instantiating ALInsightBoundaryClass", e);
                    throw;
                }
            }
            catch (Exception e)
            {
                // Also reached when the output folder cannot be created; in that case the flag
                // stays false and Execute still runs.
                diagnostics.Add(mpnDiagnosticType.Critical, e.Message, "AgLeader ILF Card Writer", "Initialize");
            }

            return diagnostics;
        }

        #region Shapefile creation

        /// <summary>
        /// Creates the domains.
        /// </summary>
        private void CreateDomains()
        {
            // Walks the catalog hierarchy so that each field's boundary file gets that field's own
            // farm and grower names.
            foreach (var grower in Export.ResourceCatalog.Growers)
            {
                foreach (var farm in grower.Farms)
                {
                    foreach (var field in farm.Fields)
                    {
                        CreateField(field, farm, grower);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one .iby file for the field and records its names for the MSF file. The field
        /// name has its spaces replaced by underscores and is cut to 20 characters. A field key
        /// that was already added makes Dictionary.Add throw.
        /// </summary>
        private string CreateField(Field field, Farm farm, Grower grower)
        {
            IALInsightBoundary ilfBoundary = new ALInsightBoundaryClass();
            ilfBoundary.GrowerName = grower.Name;
            ilfBoundary.FarmName = farm.Name;
            ilfBoundary.FieldName = GetSafeName(field.Name.Replace(" ", "_"));

            // keep track of the field name for the MSF file
            _fieldNames.Add(field.Key, ilfBoundary.FieldName);

            // Put the area in acres as AgLeader likes
            ilfBoundary.Area = field.ReportedAcres.ConvertUnits(mpnUnits.Acres);

            if (field.BoundaryGeometry != null)
            {
                // Every polygon of a multi-part boundary is added as its own outer region of the
                // same boundary.
                var polys = field.BoundaryGeometry.GetPolygons();
                foreach (var torraNorPolygon in polys)
                {
                    AddPolygon(ilfBoundary, torraNorPolygon);
                }
            }

            var fileName = ilfBoundary.FarmName.Replace(" ", "_") + "_" + ilfBoundary.FieldName + ".iby";

            var validFileName = mpnFile.MakeValidFilename(fileName);
            // When an earlier field already produced this name, the field key in 32-digit hex form
            // is inserted before the four-character .iby extension, e.g. North_Home.iby becomes
            // North_Home_<key>.iby.
            if (_boundaryFileNames.ContainsValue(validFileName))
            {
                validFileName = validFileName.Insert(validFileName.Length - 4, "_" + field.Key.ToString("N"));
            }

            // keep track so we can reference in MSF file
            _boundaryFileNames.Add(field.Key, validFileName);

            // The file is written immediately; only its name is kept for the MSF file.
            ilfBoundary.WriteFile(Path.Combine(OutputPath, validFileName));

            return fileName;
        }

        /// <summary>
        ///     Adds the polygon.
        /// </summary>
        /// <param name="insightBoundary">The insight boundary.</param>
        /// <param name="torraNorPolygon">The torranor polygon.</param>
        private static void AddPolygon(IALInsightBoundary insightBoundary, mpnPolygon torraNorPolygon)
        {
            // The region is requested with the shell's vertex count, and the loop fills the
            // vertices in order starting from index 1, with X as longitude and Y as latitude.
            var outerRegion = insightBoundary.AddOuterRegion(torraNorPolygon.Shell.Count);
            outerRegion.Type = ALRegionType.ALRegionType_All;

            int i = 1;

            foreach (var p in torraNorPolygon.Shell)
            {
                outerRegion.VertexCollection[i].Longitude = p.X;
                outerRegion.VertexCollection[i].Latitude = p.Y;
                i++;
            }

            // When the boundary holds exactly one outer region, that region gets the boundary's
            // whole area; otherwise the region gets an area of 1.
            if (insightBoundary.OuterRegionCollection.Count == 1)
            {
                outerRegion.Area = insightBoundary.Area;
            }
            else
            {
                outerRegion.Area = 1;
            }

            // Each hole becomes an Exclude sub-region of its outer region, filled from index 1 in
            // the same way, with an area of 1.
            foreach (var hole in torraNorPolygon.Holes)
            {
                var holeRegion = outerRegion.AddSubRegion(hole.Count);
                holeRegion.Type = ALRegionType.ALRegionType_Exclude;
                holeRegion.Area = 1;

                i = 1;
                foreach (var p in (mpnLineString)hole)
                {
                    holeRegion.VertexCollection[i].Longitude = p.X;
                    holeRegion.VertexCollection[i].Latitude = p.Y;
                    i++;
                }
            }
        }

        /// <summary>
        /// Sprays are mapped by subtype, and any subtype other than Insecticide, including none,
        /// falls back to Herbicide; product types not listed become Generic.
        /// </summary>
        private static string GetInsightProductUsage(Product product)
        {
            switch (product.ProductType)
            {
                case ProductType.Spray:
                    switch (product.ProductSubType)
                    {
                        case "Herbicide":
                            return "Herbicide";

                        case "Insecticide":
                            return "Insecticide";

                        default:
                            return "Herbicide";
                    }

                case ProductType.Fertilizer:
                    return "Fertilizer";

                case ProductType.Seed:
                    return "Seed";

                case ProductType.Commodity:
                    return "Commodity";

                default:
                    return "Generic";
            }
        }

        /// <summary>
        /// Seed and Commodity share the Grain group.
        /// </summary>
        private static string GetInsightProductGroup(Product product)
        {
            switch (product.ProductType)
            {
                case ProductType.Spray:
                    return "Chemical";

                case ProductType.Fertilizer:
                    return "Fertilizer";

                case ProductType.Seed:
                case ProductType.Commodity:
                    return "Grain";

                default:
                    return "Generic";
            }
        }

        /// <summary>
        /// Only Solid and Liquid have their own names; every other form is written as Other.
        /// </summary>
        private static string GetInsightProductForm(Product product)
        {
            switch (product.ProductForm)
            {
                case ProductForm.Solid:
                    return "Dry";

                case ProductForm.Liquid:
                    return "Liquid";

                default:
                    return "Other";
            }
        }
        #endregion

        #region MSF File

        private void WriteMSFFile()
        {
            // The name is fixed, so each Complete replaces any AgLeader.msf already in the output
            // folder.
            var AgLeaderMSFFile = Path.Combine(OutputPath, "AgLeader.msf");

            // The whole document is built in memory and written in one call at the end, so an
            // exception while building writes nothing.
            using (var strWriter = new StringWriter())
            {
                using (var writer = new XmlTextWriter(strWriter))
                {
                    // Attributes use single quotes, and child elements are indented by one space.
                    writer.QuoteChar = '\'';
                    writer.Indentation = 1;
                    writer.IndentChar = ' ';
                    writer.Formatting = Formatting.Indented;

                    writer.WriteStartElement("Mgmt_Setup_File");
                    writer.WriteAttributeString("version", "2");
                    writer.WriteAttributeString("application", "TorraNor ILF Card Writer");
                    writer.WriteAttributeString("applicationUName", "TorraNor ILF Card Writer");
                    writer.WriteAttributeString("applicationUID", "TorraNor ILF Card Writer");

                    foreach (var grower in Export.ResourceCatalog.Growers)
                    {
                        writer.WriteStartElement("Grower");
                        writer.WriteAttributeString("Name", GetSafeName(grower.Name));
                        writer.WriteAttributeString("UID", grower.Key.ToString());

                        foreach (var farm in grower.Farms)
                        {
                            writer.WriteStartElement("Farm");
                            writer.WriteAttributeString("Name", GetSafeName(farm.Name));
                            writer.WriteAttributeString("UID", farm.Key.ToString());

                            foreach (var field in farm.Fields)
                            {
                                writer.WriteStartElement("Field");
                                // These lookups need the field to have gone through CreateField
                                // during Execute; a field missing from the dictionaries throws
                                // KeyNotFoundException here.
                                writer.WriteAttributeString("Name", _fieldNames[field.Key]);
                                writer.WriteAttributeString("UID", field.Key.ToString());

                                // field area in acres
                                writer.WriteStartElement("Area");
                                // Written with two decimals, e.g. 40.5 acres becomes 40.50.
                                writer.WriteString(field.ReportedAcres.ConvertUnits(mpnUnits.Acres).ToString("0.00"));
                                writer.WriteEndElement();

                                // this seems to be required
                                writer.WriteStartElement("EntryPosition");
                                // Writing empty raw content and then a full end element produces
                                // an explicit start and end tag pair instead of a self-closing
                                // tag.
                                writer.WriteRaw(string.Empty);
                                writer.WriteFullEndElement();

                                // this seems to be required
                                writer.WriteStartElement("CenterPosition");
                                writer.WriteRaw(string.Empty);
                                writer.WriteFullEndElement();

                                // this seems to be required
                                writer.WriteStartElement("Bounds");
                                writer.WriteRaw(string.Empty);
                                writer.WriteFullEndElement();

                                writer.WriteStartElement("FileGroup");
                                writer.WriteAttributeString("fileType", "Boundary");

                                writer.WriteStartElement("FileItem");
                                writer.WriteAttributeString("fileFormat", "IBY");
                                // Only the bare file name is written, the same name CreateField
                                // used inside the output folder.
                                writer.WriteAttributeString("filePath", _boundaryFileNames[field.Key]);
                                writer.WriteFullEndElement();

                                writer.WriteEndElement(); // End FileGroup

                                writer.WriteEndElement(); // End Field
                            }

                            writer.WriteEndElement(); // End Farm
                        }

                        writer.WriteEndElement(); // End Grower
                    }

                    // Products follow all growers as direct children of the root element.
                    foreach (var product in Export.ResourceCatalog.Products)
                    {
                        AddProductToMSF(writer, product);
                    }

                    writer.WriteEndElement(); // End Mgmt_Setup_File

                    writer.Flush();
                    writer.Close();
                }

                File.WriteAllText(AgLeaderMSFFile, strWriter.ToString());
            }
        }

        private static void AddProductToMSF(XmlWriter writer, Product product)
        {
            // The 20-character name is used for both Name and CommonName, while Description keeps
            // the full product name.
            var safeName = GetSafeName(product.Name);

            writer.WriteStartElement("Product");
            writer.WriteAttributeString("Name", safeName);
            writer.WriteAttributeString("UID", product.Key.ToString());

            writer.WriteStartElement("ProductUsage");
            writer.WriteString(GetInsightProductUsage(product));
            writer.WriteFullEndElement();

            writer.WriteStartElement("ProductGroup");
            writer.WriteString(GetInsightProductGroup(product));
            writer.WriteFullEndElement();

            writer.WriteStartElement("ProductForm");
            writer.WriteString(GetInsightProductForm(product));
            writer.WriteEndElement();

            writer.WriteStartElement("CropTypeName");
            writer.WriteString("Other");
            writer.WriteFullEndElement();

            writer.WriteStartElement("Description");
            // Manufacturer and product name are joined with an underscore unless the manufacturer
            // is empty or the literal Unknown, e.g. maker X and product Y give X_Y.
            string productDesc = product.Manufacturer.IsNotNullOrEmpty() && product.Manufacturer != "Unknown" ? product.Manufacturer + "_" + product.Name : product.Name;
            writer.WriteString(productDesc);
            writer.WriteFullEndElement();

            writer.WriteStartElement("IsProductMix");
            // Written as True or False by bool.ToString.
            writer.WriteString(product.MixComponents.Any().ToString());
            writer.WriteFullEndElement();

            writer.WriteStartElement("ProductDensity");
            // The density is converted from its own unit to kilograms per liter; without a unit,
            // the density is written as 0.
            if (product.ProductDensityUnit.IsNotNullOrEmpty())
            {
                // convert density to the appropriate unit
                double unitsConverted = product.ProductDensity.ConvertUnits(product.ProductDensityUnit,
                    mpnUOM.GetUOM(mpnUnits.kg, mpnUnits.Liters).Unit);
                writer.WriteString(unitsConverted.ToString());
            }
            else
            {
                writer.WriteString("0");
            }

            writer.WriteFullEndElement();

            writer.WriteStartElement("CommonName");
            writer.WriteString(safeName);
            writer.WriteFullEndElement();

            writer.WriteStartElement("AppUnit");
            // A missing application unit leaves the element empty.
            writer.WriteString(product.ApplicationUnit?.ToString() ?? string.Empty);
            writer.WriteFullEndElement();

            writer.WriteEndElement();
        }
        #endregion

        #region IRX File

        /// <summary>
        /// Builds the .irx output for one Rx and returns the last prescription object built, or
        /// null when there is no source data. A source that is not a surface is first aggregated
        /// onto a cartesian grid over the field boundary at resolution 9.144, so every layer is
        /// built from grid cells.
        /// </summary>
        private IALInsightPrescription CreateRx(Rx rx)
        {
            if (rx.SourceFeatureSet == null)
            {
                return null;
            }

            ALInsightPrescriptionClass ilfRx = new ALInsightPrescriptionClass();

            mpnGISFeatureSet featureSet = null;

            // check to see if we got a surface
            if (rx.SourceFeatureSet is mpnGISSurfaceFeatureSet)
            {
                featureSet = rx.SourceFeatureSet;
            }
            else
            {
                // Use Agleader length units
                var resolution = 9.144d;

                // Create Surface for aggregation
                var sfs = new mpnGISCartesianSurfaceFeatureSet(rx.Field.BoundaryGeometry, resolution);
                // Source values are merged into the new grid cells before any layer reads them.
                new mpnGISSpatialMerger(sfs.Constraint).Merge(sfs, rx.SourceFeatureSet);

                featureSet = sfs;
            }

            // The surface actually used for the layers is recorded on the Rx as an output.
            rx.AddOutput(featureSet);

            var farm = Export.ResourceCatalog.GetFarmByField(rx.Field);
            var grower = Export.ResourceCatalog.GetGrowerByField(rx.Field);

            foreach (var rxAttribute in rx.Attributes)
            {
                // A fresh prescription per attribute puts each product in its own file; in
                // single-file mode, the one object collects a layer for each attribute.
                if (MultiFile)
                {
                    ilfRx = new ALInsightPrescriptionClass();
                }

                if (grower != null)
                {
                    ilfRx.GrowerName = grower.Name;
                }

                if (farm != null)
                {
                    ilfRx.FarmName = farm.Name;
                }

                if (rx.Field != null)
                {
                    ilfRx.FieldName = rx.Field.Name;
                }
                
                // Create Prescription Layer for Product
                CreateRxAttribute(ilfRx, rx, rxAttribute, featureSet);

                if (MultiFile)
                {
                    // The attribute's desired name takes precedence over the product name, and
                    // creating the final path's directory also covers a name that includes
                    // subfolders.
                    var filename = rxAttribute.DesiredFileName ?? rxAttribute.Product.Name;
                    string filePath = Path.Combine(OutputPath, filename) + ".irx";
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    ilfRx.WriteFile(GetUnduplicatedFileName(filePath));
                }
            }

            if (!MultiFile)
            {
                // Single-file mode names the file after the Rx's desired name, or after the field
                // name when there is none.
                var filename = rx.DesiredFileName ?? rx.Field.Name;
                string filePath = Path.Combine(OutputPath, filename) + ".irx";
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                ilfRx.WriteFile(GetUnduplicatedFileName(filePath));
            }

            return ilfRx;
        }

        /// <summary>
        /// Adds one layer for a single attribute, storing each grid cell as an index into a Rates
        /// table. The product form sets the layer dimension and target unit: Other uses seeds per
        /// acre as a count, Liquid uses gallons per acre as a volume, and any other form uses
        /// pounds per acre as a mass. Every rate, including the default and out-of-field rates, is
        /// converted from the attribute's rate unit to that target unit.
        /// </summary>
        private static void CreateRxAttribute(IALInsightPrescription ilfRx, Rx rx, RxAttribute rxAttribute, mpnGISFeatureSet featureSet)
        {
            string productName = rxAttribute.Product.Name;
            string rateAttr = rxAttribute.AttributeId;

            var surface = featureSet as mpnGISSurfaceFeatureSet;
            // An empty surface produces no layer, so the prescription can end up with no layer for
            // this product.
            if (surface.Count <= 0)
            {
                return;
            }

            ALInsightPrescriptionLayer prescriptionLayer = ilfRx.AddLayer(surface.NumYCells, surface.NumXCells) as ALInsightPrescriptionLayer;
            prescriptionLayer.ProductName = productName;

            mpnUnits appUnit = mpnUOM.GetUnit(rxAttribute.RateUnit);
            var unit = mpnUnits.None;
            if (rxAttribute.Product.ProductForm == ProductForm.Other)
            {
                prescriptionLayer.Dimension = ALDimension.ALDimension_Count;
                unit = mpnUOM.GetUOM(mpnUnits.Seeds, mpnUnits.PerAcre).Unit;
            }
            else if (rxAttribute.Product.ProductForm == ProductForm.Liquid)
            {
                prescriptionLayer.Dimension = ALDimension.ALDimension_Volume;
                unit = mpnUOM.GetUOM(mpnUnits.Gallons, mpnUnits.PerAcre).Unit;
            }
            else
            {
                prescriptionLayer.Dimension = ALDimension.ALDimension_Mass;
                unit = mpnUOM.GetUOM(mpnUnits.Pounds, mpnUnits.PerAcre).Unit;
            }

            // Index 0 holds the -1 passed here and is never written to the layer; the next call
            // puts 0.0 at index 1, which stays the slot shared by every zero or negative rate.
            var rates = new Rates(-1);

            // 0, the default
            rates.GetOrAddRate(0);

            // Default Rate
            var stats = surface.Attributes[rateAttr].GetStats();

            double defaultRate = 0;

            if (rxAttribute.DefaultRate.HasValue)
            {
                defaultRate = rxAttribute.DefaultRate.Value.ConvertUnits(appUnit, unit);
            }
            else
            {
                defaultRate = stats.WeightedAverage.ConvertUnits(appUnit, unit);
            }

            rates.GetOrAddRate(defaultRate);

			// Out of Field rate (-1 when not given)
		    double oofRate = -1;

		    if (rxAttribute.OutOfFieldRate.HasValue)
			{
				oofRate = rxAttribute.OutOfFieldRate.Value.ConvertUnits(appUnit, unit);
			}

			rates.GetOrAddRate(oofRate);

            // All other rates...
            for (var i = 0; i < surface.NumYCells; i++)
            {
                for (var j = 0; j < surface.NumXCells; j++)
                {
                    // skip out of field values in surface
                    var feature = surface[j, i];
                    if (feature == null || feature.CellType == mpnSurfaceCellType.OutOfField || feature[rateAttr] == null)
                    {
                        continue;
                    }

                    var oldRate = feature[rateAttr];
                    var rate = ((double)oldRate).ConvertUnits(appUnit, unit);

                    rates.GetOrAddRate(rate);
                }
            }

            // Sorting moves rates to new positions, which is why the default index and every cell
            // index are looked up again by value afterwards. The -1 at index 0 and the 0.0 at
            // index 1 stay in front because every other stored rate is positive.
            rates.Sort();

            // Starting at 1 skips the -1 entry, so the first indexed rate written to the layer is
            // 0.
            for (var i = 1; i < rates.Count; i++)
            {
                var r = rates[i];
                prescriptionLayer.SetIndexedRate(i, r);
            }

            // surface should always run out with a single unit
            prescriptionLayer.LongitudeResolution = surface.Extent.XSpan / surface.NumXCells;
            prescriptionLayer.LatitudeResolution = surface.Extent.YSpan / surface.NumYCells;

            // The reference point lies one cell size in from the minimum corner of the extent.
            prescriptionLayer.ReferenceLatitude = surface.Extent.MinY + prescriptionLayer.LatitudeResolution;
            prescriptionLayer.ReferenceLongitude = surface.Extent.MinX + prescriptionLayer.LongitudeResolution;

            // Looked up after sorting, so the index matches the default rate's final position.
            prescriptionLayer.DefaultRateRasterIndex = rates.GetOrAddRate(defaultRate);

            Dictionary<int, int> indexCounter = new Dictionary<int, int>();
            int sIndex;
            double sRate;

            for (var i = 0; i < surface.NumYCells; i++)
            {
                for (var j = 0; j < surface.NumXCells; j++)
                {
                    // Missing and out-of-field cells get the out-of-field index, in-field cells
                    // with no value get the default rate's index, and all other cells get the
                    // index of their own converted rate.
                    var feature = surface[j, i];

                    // there really is no data point, but we have to fill in a number. msf uses out-of-field rate.
                    if (feature == null || feature.CellType == mpnSurfaceCellType.OutOfField)
                    {
                        sIndex = rates.GetOrAddRate(oofRate);
                    }

                    // aggregation didn't generate a data point for this cell, use default rate
                    else if (feature[rateAttr] == null)
                    {
                        sIndex = rates.GetOrAddRate(defaultRate);
                    }
                    else
                    {
                        // it's a real value. convert to correct unit
                        sRate = ((double)feature[rateAttr]).ConvertUnits(appUnit, unit);
                        sIndex = rates.GetOrAddRate(sRate);
                    }

                    if (!indexCounter.ContainsKey(sIndex))
                    {
                        indexCounter.Add(sIndex, 0);
                    }

                    indexCounter[sIndex]++;

                    // Cells are set by row i on the Y axis and column j on the X axis, matching
                    // the rows-by-columns order given to AddLayer.
                    prescriptionLayer.SetCellRateIndex(i, j, sIndex);
                }
            }
        }

        /// <summary>
        /// If the path exists, the counter is inserted before the last four characters, e.g. with
        /// the counter at 0, an existing Corn.irx becomes Corn0.irx and the counter moves to 1.
        /// </summary>
        protected string GetUnduplicatedFileName(string fileName)
        {
            string returnFileName = fileName;

            if (File.Exists(fileName))
            {
                returnFileName = fileName.Insert(fileName.Length - 4, _duplicateFileNameIndex.ToString());
                _duplicateFileNameIndex++;
            }

            return returnFileName;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Keeps at most the first 20 characters; shorter names pass through unchanged.
        /// </summary>
        private static string GetSafeName(string name)
        {
            return name.Substring(0, name.Length > 20 ? 20 : name.Length);
        }

        #endregion
    }

    /// <summary>
    /// Holds a table of rates addressed by index, with one shared slot for zero and negative rates,
    /// a 1% match tolerance either way and a cap of 254 entries.
    /// </summary>
    [Serializable]
    internal class Rates
    {
        private ArrayList _rates;
        /// <summary>
        /// Index of the single 0.0 entry; it stays -1 until the first zero or negative rate is
        /// added.
        /// </summary>
        private int _zeroIndex = -1;

        public Rates(double defaultRate)
        {
            _rates = new ArrayList();
            // The constructor's value always occupies index 0.
            _rates.Add(defaultRate);
        }

        public double this[int index] => (double)_rates[index];

        public int Count => _rates.Count;

        public void Sort()
        {
            _rates.Sort();
        }

        /// <summary>
        /// Find the rate in the list.  If it exists return it's index, if not add it and the return the index.
        /// </summary>
        /// <param name="rate"></param>
        /// <returns></returns>
        public int GetOrAddRate(double rate)
        {
            // rates less than thresholdvalue are zero. just use one of them.
            if ((rate > -0.00001 && rate < 0.00001) || rate < 0)
            {
                // Values within 0.00001 of zero and all negative values share one 0.0 entry
                // created on first use, e.g. -1 and 0.000001 return the same index.
                if (_zeroIndex < 0)
                {
                    _rates.Add(0.0);
                    _zeroIndex = _rates.Count - 1;
                }
                return _zeroIndex;
            }

            // The first stored rate within 1% either way is reused, e.g. a stored 99.5 is returned
            // for a new rate of 100 because it lies between 99 and 101, so close rates collapse
            // onto whichever was stored first.
            for (var i = 0; i < _rates.Count; i++)
            {
                var r = (double)_rates[i];

                // out of field values are really -1.  
                if (rate == -1)
                {
                    return 0;
                }

                // Allow for +/- 1% in rate
                if (r > 0.99 * rate && r < 1.01 * rate)
                {
                    return i;
                }
            }

            // this array can only store 254 ids
            if (_rates.Count < 254)
            {
                // Below the cap, a new entry is appended and its index is returned.
                _rates.Add(rate);
                return _rates.Count - 1;
            }

            // Once the table holds 254 entries, the nearest stored rate from index 1 onward is
            // returned instead, e.g. a rate of 57 maps to the index of 55 when 55 is the closest;
            // ties keep the earlier index.
            int chosenIndex = 1;
            double lowest = 999999999999999;
            for (int i = 1; i < _rates.Count; i++)
            {
                var d = (double)_rates[i];
                double diff = (d < rate ? rate - d : d - rate);

                // Set the index if rate is closer
                if (diff < lowest)
                {
                    lowest = diff;
                    chosenIndex = i;
                }
            }
            return chosenIndex;
        }
    }
}
