/*
 * Card writer for setup output only. BeginPublishCore creates the output folder,
 * PublishResourcesCore has a ResourceWriter collect every resource from the datasets, and
 * EndPublishCore has that same ResourceWriter write the collected configuration. EndPublishCore
 * only writes what PublishResourcesCore gathered, so it has to run after it. Work items are
 * refused with NotImplementedException.
 */
using System;
using System.IO;
using System.Reflection;

using log4net;

using TorraNor.Resource.Data;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;
namespace TorraNor.LandeFen.CardManagers.Climate
{
  public class SetupCardWriter : mpnCardWriter
  {
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Fixed key for this writer; it is passed to the base class and reported as WriterKey.
    /// </summary>
    private static readonly Guid _key = new Guid("BF0DCD8C-2C3E-4EA5-BBBA-C5EA2F193AF3");
    private readonly ResourceWriter _resourceWriter;

    public SetupCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
        : base(_key, outputPath, configuration, resourceDataSet, productDataSet, manager)
    {
      // The resource writer reads the output path, configuration and datasets back through this
      // writer later, after the base constructor has stored them.
      this._resourceWriter = new ResourceWriter(this);
    }

    protected override mpnCardWriterCapabilities CapabilitiesCore
    {
      get
      {
        mpnCardWriterCapabilities ret = new mpnCardWriterCapabilities
        {
          SupportsSetupCard = true,
          SupportsRxCard = false,
          WriterName = "Climate Setup",
          WriterKey = this.Key,
          ManagerKey = this.CardManager.Key,
          ManagerName = this.CardManager.Name,
          SupportsControllerUnits = false,
          SupportsVarietyLocator = false
        };

        return ret;
      }
    }

    protected override mpnDiagnostics BeginPublishCore()
    {
      mpnDiagnostics ret = new mpnDiagnostics();
      // A failure to create the folder is returned as an error diagnostic instead of being thrown.
      try
      {
        Directory.CreateDirectory(this.OutputPath);
      }
      catch (Exception ex)
      {
        ret.Add(mpnDiagnosticType.Error, ex.Message, "Begin Publish");
      }

      return ret;
    }

    protected override mpnDiagnostics PublishResourcesCore()
    {
      mpnDiagnostics diagnostics = new mpnDiagnostics();

      // Build the resource list and the data shapefiles
      this._resourceWriter.AddResources(diagnostics);

      return diagnostics;
    }

    protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
    {
      // This writer produces setup output only, so any work item throws.
      throw new NotImplementedException("Rx Export is not supported via this Card Writer.");
    }

    protected override mpnDiagnostics EndPublishCore()
    {
      mpnDiagnostics ret = new mpnDiagnostics();
      this._resourceWriter.EndPublish(ret);

      return ret;
    }
  }
}
