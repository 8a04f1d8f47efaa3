using System.IO;
using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.Climate
{
  /// <summary>Writes the prescriptions and field boundaries as shapefiles in the card's data folder (SendTo2020), beside the setup's boundaries.</summary>
  public class ClimateShapefileExporter : ShapefileExporter, ICardExporter
  {
    /// <summary>
    /// Shapefiles go into the same data folder where ResourceWriter.AddField writes the field
    /// boundaries.
    /// </summary>
    public ClimateShapefileExporter(string outputPath, Export export = null)
        : base(Path.Combine(outputPath, ResourceWriter.DATA_FOLDER_NAME), export)
    {
    }
  }
}
