/*
 * Defines a card writer that plugs an ISO card exporter, built for the given output path, into the
 * shared base writer under one fixed key, and reports what it supports. It also declares the
 * implementation variants an ISO card file can carry.
 */
using System;
using TorraNor.Resource.Data;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.ISO
{
  public class CardWriter : TorraNor.LandeFen.CardManager.ISO.CardWriter
  {
    /// <summary>
    /// Passed to the base constructor and also reported as WriterKey, so both name the same writer.
    /// </summary>
    private static readonly Guid _key = new Guid("57EB1EC6-033B-4B89-B290-7856A51BB88C");

    public CardWriter(
      string outputPath,
      mpnVRAWriterConfiguration configuration,
      mpnResourceDataSet resourceDataSet,
      mpnProductDataSet productDataSet,
      mpnCardManager manager)
      : base(CardWriter._key, new TorraNor.LandeFen.CardManager.ISO.ISOCardExporter(outputPath, (Export) null), outputPath, configuration, resourceDataSet, productDataSet, manager)
    {
    }

    /// <summary>
    /// Built anew on each read; cell sizes have a 0.1 m floor and no practical ceiling.
    /// </summary>
    protected override mpnCardWriterCapabilities CapabilitiesCore => new mpnCardWriterCapabilities()
    {
      WriterName = "Generic ISO",
      WriterKey = CardWriter._key,
      ManagerKey = this.CardManager.Key,
      ManagerName = this.CardManager.Name,
      RasterizationRequirement = mpnCardWriterRasterizationRequirement.RasterizationRequired,
      DefaultCellSizeInMeters = 9.144,
      SupportsSetupCard = true,
      SupportsRxCard = true,
      SupportsControllerUnits = false,
      MinimumCellSizeInMeters = 0.1,
      MaximumCellSizeInMeters = double.MaxValue
    };
  }

  public enum ISOImplementation
  {
    Generic,
    Kinze,
    CNH,
    Claas,
  }
}
