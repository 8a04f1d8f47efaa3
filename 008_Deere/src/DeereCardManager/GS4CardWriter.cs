/*
 * Writes GS4 prescription and setup output by running two writers side by side. One is the base
 * shapefile writer, whose GS4ShapefileExporter writes under outputPath\Rx; the other is a
 * GSCardWriter that BeginPublishCore creates for the same output root. Each publish phase first
 * calls the base phase, then the matching GSCardWriter phase, and merges their diagnostics.
 * BeginPublishCore must therefore run before PublishResourcesCore and EndPublishCore, because both
 * use the _eicWriter it creates. When variety layers are enabled, PublishResourcesCore also writes
 * a variety-locator shapefile for each field that has such a layer.
 */
using System;
using System.Linq;
using System.Reflection;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.Strings;
using Grower = TorraNor.LandeFen.CardManager.Exporter.Grower;
using ShapefileExporter = TorraNor.LandeFen.CardManager.Exporter.ShapefileExporter;
using Field = TorraNor.LandeFen.CardManager.Exporter.Field;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class GS4CardWriter : mpnShapefileCardWriter
    {
        private static new readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Stays null until BeginPublishCore creates it.
        /// </summary>
        private GSCardWriter _eicWriter;
        private readonly string _rootOutputPath;
        /// <summary>
        /// Holds the base Exporter cast to GS4ShapefileExporter so that ExportVarietyLocator can be
        /// called. The as cast yields null if Exporter is of any other type.
        /// </summary>
        private readonly GS4ShapefileExporter _gs4Exporter;

        private static readonly Guid _key = new Guid("FF44260F-9AA8-49C8-94D3-7E37FA17B783");
        private mpnUniqueNameFactory _nameFactory;

        public GS4CardWriter(IPlugin gs4ADAPTPlugin, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) : base(_key, new GS4ShapefileExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
            _rootOutputPath = outputPath;
            _gs4Exporter = Exporter as GS4ShapefileExporter;
        }

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get 
            {
                // A new capabilities object is built on every get. Every cell is rasterized, and
                // any cell size from 0.1 m upward is accepted. The templates combine %…%
                // placeholders for farm, field, crop and product names or IDs.
                var capabilities = new mpnCardWriterCapabilities
                                               {
                                                   SupportsSetupCard = true,
                                                   SupportsRxCard = true,
                                                   SupportsVarietyLocator = true,
                                                   WriterName = "Deere GS4",
                                                   WriterKey = _key,
                                                   RasterizationRequirement = mpnCardWriterRasterizationRequirement.RasterizeAll,
                                                   SupportsControllerUnits = true,
                                                   DefaultCellSizeInMeters = 9.144,  // 30 feet by 30 feet
                                                   MinimumCellSizeInMeters = 0.1,
                                                   MaximumCellSizeInMeters = Double.MaxValue,
                                                   ManagerKey = CardManager.Key,
                                                   ManagerName = CardManager.Name,
                                                   AvailableFileNameTemplates =
                                                       {
                                                           "%ShortName%",
                                                           "%ProductName%",
                                                           "%FieldID%_%ProductID%",
                                                           "%FieldID%_%CropID%_%ProductID%",
                                                           "%FarmID%_%FieldID%",
                                                           "%FarmID%_%FieldID%_%ProductID%",
                                                           "%FarmID%_%FieldID%_%CropID%_%ProductID%",
                                                           "%FieldName%_%ProductName%",
                                                           "%FieldName%_%CropName%_%ProductName%",
                                                           "%FarmName%_%FieldName%",
                                                           "%FarmName%_%FieldName%_%ProductName%",
                                                           "%FarmName%_%FieldName%_%CropName%_%ProductName%",
                                                           "%FieldID%",
                                                           "%FieldName%"
                                                       }
                                               };
                    // A global option with fixed choices: because CanFreeForm is false, the value
                    // must be one of the two entries, either one Rx file per product or all
                    // products in one file.
                    var rxFiles = new mpnCardWriterProperty
                                      {
                                          Name = "RX Files",
                                          Values = { "One file per product", "All products on one file" },
                                          CanFreeForm = false,
                                          Visible = true,
                                          PropertyScope = mpnVRAWriterPropertyScopes.Global
                                      };

                capabilities.Properties.Add(rxFiles);

                return capabilities;
            }
        }

        protected override mpnDiagnostics BeginPublishCore()
        {
            var diagnostics = base.BeginPublishCore();
            // The GSCardWriter is given the same output root, configuration and data sets as this
            // writer.
            _eicWriter = new GSCardWriter(_rootOutputPath, Configuration, ResourceDataSet, ProductDataSet, 3,CardManager);
            diagnostics.Add(_eicWriter.BeginPublish());

            _nameFactory = new mpnUniqueNameFactory(int.MaxValue);
            return diagnostics;
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            var diagnostics = base.PublishResourcesCore();
            diagnostics.Add(_eicWriter.PublishResources());
            if (Configuration.ExportVarietyLayers)
            {
                // The catalogue is walked after _eicWriter.PublishResources has run. Each field of
                // each farm of each grower is checked for a variety layer, and fields without one
                // are skipped.
                foreach (var grower in _eicWriter.Exporter.Export.ResourceCatalog.Growers)
                {
                    foreach (var farm in grower.Farms)
                    {
                        foreach (var field in farm.Fields)
                        {
                            var varietyLayerForDomain = GetVarietyLayerForDomain(field.Key, ResourceDataSet);
                            if (varietyLayerForDomain != null)
                            {
                                // The year defaults to the current calendar year. For a field
                                // built from a crop zone row, the crop year is looked up through
                                // that row's CropYearKey instead.
                                var year = DateTime.Now.Year;
                                if (field.SourceObject is Resource.Interfaces.Domains.ImpnCropZoneRow)
                                {
                                    year = ResourceDataSet.BusinessCropYear.FindByBusinessCropYearKey(((Resource.Interfaces.Domains.ImpnCropZoneRow)field.SourceObject).CropYearKey).CropYear;
                                }
                                    // Only seed products are offered as candidates for matching
                                    // the layer's variety names.
                                    _gs4Exporter.ExportVarietyLocator(varietyLayerForDomain.GISFeatureSet, 
                                    _eicWriter.Exporter.Export.ResourceCatalog.Products.Where((p)=>p.ProductType == ProductType.Seed), 
                                    grower, 
                                    farm, 
                                    field, year);
                            }
                        }
                    }
                }
            }
            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            // The base writer finishes first, then the GSCardWriter, and the GSCardWriter's
            // diagnostics are added to the base's.
            var diagnostics = base.EndPublishCore();
            diagnostics.Add(_eicWriter.EndPublish());
            return diagnostics;
        }
    }
}
