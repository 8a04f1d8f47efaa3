/*
 * Registers the card manager for SST harvest shapefiles by exporting it through MEF as an
 * mpnCardManager, identified by a fixed Guid and a display name.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.SST.HarvestShapefile
{
	[Export(typeof(mpnCardManager))]
	public class CardManager : mpnFieldOpsCardManager
	{
		private readonly Guid _key = new Guid("54D5C929-4A9A-47B2-891E-E07ED0AAFAB0");
		private readonly string _name = "SST Harvest Shapefile";
		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public CardManager()
		{
		}

		public override Guid Key { get { return _key; } }
		public override string Name { get { return _name; } }
		public override Version Version
		{
			// Reports the version of the assembly that contains this code.
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		/// <summary>
		/// Builds a CardReader over the folder and returns it only when it reports data. Otherwise
		/// it returns null, so callers must check the result before using it.
		/// </summary>
		public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
		{
			mpnFieldOpsCardReader reader = new CardReader(baseFolder, this, options);
		
			if (reader.HasData)
			{
				return reader;
			}
			return null;
		}

		public override string ToString()
		{
			return this._name;
		}
	}
}
