using System;
using System.ComponentModel.Composition;
using System.Reflection;

using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.Editors;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;


namespace TorraNor.LandeFen.CardManagers.Deere.ApexHarvestShapefile
{
	/// <summary>
	/// This class exposes the core <see cref="mpnFieldOpsCardManager"/> 
	/// interface to allow client applications to extensibly 
	/// manage a card in a generic way.
	/// </summary>
	[Export(typeof(mpnCardManager))]
	public class CardManager : mpnFieldOpsCardManager
	{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// CardFile stores this key as CardManagerRef on every op region, and Archive looks up
		/// existing files by it. It must not change.
		/// </summary>
		private readonly Guid _key = new Guid("92F38B7B-DEC8-4323-8A77-E3763D70F897");
		private readonly string _name = "Deere Apex Harvest Shapefile";

		/// <summary>
		/// Managers must have a unique identifier.
		/// </summary>
		public override Guid Key => _key;

		/// <summary>
		/// The name of this CardManager.
		/// </summary>
		public override string Name => _name;

		/// <summary>
		/// The version of this CardManager
		/// </summary>
		public override Version Version => Assembly.GetExecutingAssembly().GetName().Version;

		/// <inheritdoc/>
		public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
		{
			mpnFieldOpsCardReader reader = new CardReader(baseFolder, this, options);
			// A null reader means nothing in baseFolder qualifies as this format.
			return reader.HasData ? reader : null;
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			return _name;
		}

	}
}
