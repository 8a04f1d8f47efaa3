/*
 * Card writer for the C1000 manager. Its constructor passes the base CardWriter a fixed writer key
 * and a new AGCO1000Exporter built from the output path with no export argument. CapabilitiesCore
 * combines that key with the owning manager's key and name and a fixed set of raster limits.
 */
using System;

using TorraNor.LandeFen;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.Resource.Data;

using TorraNor.Geometry;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
	internal class Falcon1000CardWriter : CardWriter
	{
		#region Fields

		/// <summary>
		/// Static because a constructor initializer cannot read instance members, which lets the
		/// key be handed to the base constructor.
		/// </summary>
		public static readonly Guid _key = new Guid("A5EDF667-59F4-4FD3-9D89-C0809971F753");

		#endregion

		#region Constructors

		public Falcon1000CardWriter(string outputPath, mpnVRAWriterConfiguration configuration,
			mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) :
			base(_key, new AGCO1000Exporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
		{
		}

		#endregion

		#region Properties

		/// <summary>
		/// Builds a new object on every read, so a caller that changes one result does not affect
		/// the next.
		/// </summary>
		protected override mpnCardWriterCapabilities CapabilitiesCore
		{
			get
			{
				return new mpnCardWriterCapabilities()
				{
					WriterName = "AGCO AgControl (C1000) ISO",
					WriterKey = _key,
					ManagerKey = CardManager.Key,
					ManagerName = CardManager.Name,
					RasterizationRequirement = mpnCardWriterRasterizationRequirement.Required,
					DefaultCellSizeInMeters = 9.144, // ISOXML output uses a default resolution of 9.144m
					SupportsSetupCard = true,
					SupportsRxCard = true,
					SupportsControllerUnits = false,
					MinimumCellSizeInMeters = 0.1,
					MaximumCellSizeInMeters = Double.MaxValue
				};
			}
		}

		#endregion
	}
}
