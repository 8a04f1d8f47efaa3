/*
 * ISO card exporter that passes the output path and optional export to its base, then selects
 * Falcon compatibility.
 */
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
	public class AGCO2000Exporter : ISOCardExporter
	{
		public AGCO2000Exporter(string outputPath, Export export = null)
			: base(outputPath, export)
		{
			// Assigned after the base constructor runs, so it overrides any earlier value.
			Compatibility = ISOCompatibility.Falcon;
		}
	}
}
