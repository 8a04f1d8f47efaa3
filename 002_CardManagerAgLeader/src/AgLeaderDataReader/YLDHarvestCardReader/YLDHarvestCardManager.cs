/*
 * Card manager exported through MEF as an mpnCardManager that names the AgLeader YLD harvest type
 * by key and name, reports the running assembly's version, and hands out a YLDHarvestCardReader
 * for a folder only when that reader finds data.
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
	[Export(typeof(mpnCardManager))]
	public class YLDHarvestCardManager : mpnFieldOpsCardManager
	{
		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Protected fields
		protected Guid _key = new Guid("1E514927-1AFA-4E0F-8B2F-20C2A0DD61CB");
		protected string _name = "AgLeader YLD Harvest Devices";
		#endregion
		public YLDHarvestCardManager()
		{
		}

		#region Public properties
		public override Guid Key
		{
			get
			{
				return _key;
			}
		}
		public override string Name
		{
			get { return _name; }
		}
		public override Version Version
		{
			get
			{
				Version result = Assembly.GetExecutingAssembly().GetName().Version;
				return result;
			}
		}
		#endregion

		#region Public overrides
		public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, TorraNor.LandeFen.CardManager.mpnCardOptions options = null)
		{
			// The reader scans the folder in its constructor, and null is returned instead of a
			// reader whose HasData is false.
			mpnFieldOpsCardReader reader = new YLDHarvestCardReader(baseFolder, this, options);
			if (reader.HasData)
			{
				return reader;
			}
			return null;
		}

		public override string ToString()
		{
			return _name;
		}

		#endregion
	} // eo class YLDHarvestCardManager
}
