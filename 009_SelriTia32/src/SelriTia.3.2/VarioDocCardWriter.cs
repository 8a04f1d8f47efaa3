/*
 * Card writer for the VarioDoc manager. Its constructor passes the base CardWriter a fixed writer
 * key and a new VarioDocExporter built from the output path with no export argument.
 * CapabilitiesCore combines that key with the owning manager's key and name and a fixed set of
 * raster limits.
 */
using System;

using TorraNor.LandeFen;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.Resource.Data;

using TorraNor.Geometry;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
	internal class VarioDocCardWriter : CardWriter
	{
		#region Fields

		/// <summary>
		/// Static because a constructor initializer cannot read instance members, which lets the
		/// key be handed to the base constructor.
		/// </summary>
		public static readonly Guid _key = new Guid("5AE46CF8-2C22-475D-9FA9-5AFB1DC09A0C");

		#endregion

		#region Constructors

		public VarioDocCardWriter(string outputPath, mpnVRAWriterConfiguration configuration,
			mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) :
			base(_key, new VarioDocExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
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
					WriterName = "AGCO VarioDoc",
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
