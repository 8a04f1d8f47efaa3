/*
 * Field-operations card manager exported through MEF. It reads cards with an RPTCardReader over a
 * base folder and writes them with a FalconCardWriter, passing itself into both.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using log4net;

using TorraNor.LandeFen;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Files;
using TorraNor.Geometry;
using TorraNor.GIS;
using TorraNor.FieldOps;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
	[Export(typeof(mpnCardManager))]
	public class RPTCardManager : mpnFieldOpsCardManager
	{
		#region Data Members

		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected Guid _key;
		protected string _name;

		#endregion

		#region Constructors

		public RPTCardManager()
		{
			// The same fixed identifier is assigned on every construction, so each instance
			// reports an identical Key.
			_key = new Guid("293F1796-6812-454F-B2F3-32283DED0201");
			_name = "Falcon RPT Card Manager";
		}

		#endregion

		#region Properties

		public override Guid Key
		{
			get { return _key; }
		}
		public override string Name
		{
			get { return _name; }
		}

		public override Version Version
		{
			// Returns the version of the assembly that contains this class.
			get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public override bool CanWriteCards
		{
			get { return true; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns null rather than the reader when HasData is false, so callers must check the
		/// result before using it.
		/// </summary>
		public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
		{
			mpnFieldOpsCardReader cardReader = new RPTCardReader(baseFolder, this, options);
			if (cardReader.HasData)
			{
				return cardReader;
			}
			return null;
		}

		public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
		{
			// Unlike the reader, the writer is returned without any data check.
			return new FalconCardWriter(baseFolder, configuration, resources, productDataSet, this);
		}

		public override string ToString()
		{
			return _name;
		}

		#endregion
	}
}
