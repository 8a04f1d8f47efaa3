/*
 * Card writer that exports prescriptions as shapefiles through a ClimateShapefileExporter, and
 * also uses a ResourceWriter to produce the same setup configuration. Resources published up front
 * and each work item's grower, farm, field, crops and seed products accumulate in that single
 * ResourceWriter. For each work item, resources are registered before the base class writes the
 * prescription. EndPublishCore writes the collected configuration first and then asks the exporter
 * to complete.
 */
using System;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Climate
{
  public class ShapefileCardWriter : mpnShapefileCardWriter
  {
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Fixed key for this writer; it is passed to the base class and reported as WriterKey.
    /// </summary>
    private static readonly Guid _key = new Guid("31493225-35A4-42D9-9231-EBE25FDA51D4");
    private readonly ResourceWriter _resourceWriter;

    public ShapefileCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
        : base(_key, new ClimateShapefileExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
    {
      this._resourceWriter = new ResourceWriter(this);
    }

    protected override mpnCardWriterCapabilities CapabilitiesCore
    {
      get
      {
        // Declares prescription-only output in both vector and raster form, the cell size limits
        // in meters, and the file-name patterns offered for selection.
        mpnCardWriterCapabilities ret = new mpnCardWriterCapabilities
        {
          SupportsSetupCard = false,
          SupportsRxCard = true,
          WriterName = "Climate Shapefile",
          WriterKey = _key,

          RasterizationRequirement = mpnCardWriterRasterizationRequirement.VectorAndRaster,

          SupportsControllerUnits = true,

          DefaultCellSizeInMeters = 9.144,
          MinimumCellSizeInMeters = 0.1,
          MaximumCellSizeInMeters = double.MaxValue,
          ManagerKey = this.CardManager.Key,
          ManagerName = this.CardManager.Name,

          AvailableFileNameTemplates = {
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

        // A fixed-choice card property: with CanFreeForm false, only the two listed values can be
        // chosen.
        mpnCardWriterProperty cardSplittingProperty = new mpnCardWriterProperty();
        cardSplittingProperty.Name = "RX Files";
        cardSplittingProperty.Values.Add("One file per product");
        cardSplittingProperty.Values.Add("All products on one file");
        cardSplittingProperty.CanFreeForm = false;
        cardSplittingProperty.Visible = true;
        // Card properties apply to the RX card
        cardSplittingProperty.PropertyScope = mpnVRAWriterPropertyScopes.Card;

        ret.Properties.Add(cardSplittingProperty);

        return ret;
      }
    }

    protected override mpnDiagnostics PublishResourcesCore()
    {
      mpnDiagnostics ret = new mpnDiagnostics();
      this._resourceWriter.AddResources(ret);
      return ret;
    }

    protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
    {
      mpnDiagnostics ret = new mpnDiagnostics();
      try
      {
        // Resources go first so that the item's grower, farm and field names are set before the
        // base class writes the prescription. A failure in the base write is logged and returned
        // as an error diagnostic instead of being thrown.
        this._resourceWriter.AddResources(ret, item);
        ret.Add(base.PublishWorkItemCore(item));
      }
      catch (Exception ex)
      {
        ret.Add(mpnDiagnosticType.Error, ex.Message, this.GetDiagnosticContextFromWorkItem(item), "PublishWorkItemCore", ex);
        _logger.Error(ex.Message);
      }

      return ret;
    }

    protected override mpnDiagnostics EndPublishCore()
    {
      mpnDiagnostics ret = new mpnDiagnostics();
      // The configuration is written before the exporter completes, and both sets of diagnostics
      // are returned together.
      this._resourceWriter.EndPublish(ret);

      ret.Add(this.Exporter.Complete());

      return ret;
    }

  }
}
