/*
 * A card writer for CNH Pro1200/IntelliView12 ISO output that hands the actual export to a CNH ISO
 * exporter set to Pro12IntelliView12 compatibility.
 */
using System;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.Resource.Data;
using TorraNor.Utilities.UOM;
using TorraNor.GIS.GuidancePatterns;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
	internal class ISO1200Writer : TorraNor.LandeFen.CardManager.ISO.CardWriter
	{
        #region Constants

		public static readonly Guid _key = new Guid( "{0BD50583-CE85-4ADC-89C5-900E667D0DBE}" );

		#endregion
		
		public ISO1200Writer(
		  string outputPath
		, mpnVRAWriterConfiguration configuration
		, mpnResourceDataSet resourceDataSet
		, mpnProductDataSet productDataSet
		, mpnCardManager manager
		)
		: base(_key, new CNHISOCardExporter(outputPath, ISOCompatibility.Pro12IntelliView12), outputPath, configuration, resourceDataSet, productDataSet, manager)
		{            
		}
		/// <summary>
		/// A new capabilities object is built on each read: vector output only, a 9.144 m default
		/// cell size with at least 0.1 m and no practical upper bound, setup and Rx cards
		/// supported, controller units not.
		/// </summary>
		protected override mpnCardWriterCapabilities CapabilitiesCore { get => new mpnCardWriterCapabilities
		{WriterName = "CNH Pro1200/IntelliView12 ISO"
			, WriterKey = _key
			, ManagerKey = CardManager.Key
			, ManagerName = CardManager.Name
			, RasterizationRequirement = mpnCardWriterRasterizationRequirement.Vector
			, DefaultCellSizeInMeters = 9.144
			, SupportsSetupCard = true
			, SupportsRxCard = true
			, SupportsControllerUnits = false
			, MinimumCellSizeInMeters = 0.1
			, MaximumCellSizeInMeters = double.MaxValue
			};}
	}
}
