/*
 * Card manager for the C2000 target that writes cards but cannot read resource cards.
 * GetCardWriter builds a Falcon2000CardWriter and passes this manager into it, and that writer
 * reports the manager's key and name in its capabilities. CreateCardExporter returns an
 * AGCO2000Exporter, so the writer path and the exporter path both use Falcon compatibility.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Runtime.InteropServices;

using log4net;

using TorraNor.LandeFen;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Geometry;
using TorraNor.GIS;
using TorraNor.FieldOps;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using TorraNor.LandeFen.CardManager.ISO;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
	/// <summary>
	/// The MEF Export attribute registers this class under the mpnCardManager contract so a
	/// composition container can discover it.
	/// </summary>
	[Export(typeof(mpnCardManager))]
	public class Falcon2000CardManager : mpnCardManager
	{
		#region Data Members

		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected Guid _key;
		protected string _name;

		#endregion

		#region Constructors

		public Falcon2000CardManager()
		{
			// The same fixed identifier is assigned on every construction, so each instance
			// reports an identical Key.
			_key = new Guid("D39F7388-5FAB-4F67-918F-E6F216AADD99");
			_name = "Agco Falcon VT (C2000)";
		}

		#endregion

		#region Properties

		public override bool CanReadResourcesCards
		{
			get { return false; }
		}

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

		#endregion

		#region Methods

		public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
		{
			return new Falcon2000CardWriter(baseFolder, configuration, resources, productDataSet, this);
		}

		public override bool CanWriteCards
		{
			get { return true; }
		}

		public override string ToString()
		{
			return _name;
		}

		/// <summary>
		/// The version argument is ignored; each call builds a new exporter from the given path and
		/// export.
		/// </summary>
		public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
		{
			return new AGCO2000Exporter(outputPath, export);
		}


		#endregion
	}
}
