/*
 * Card manager exported through MEF as an mpnCardManager, so it can be discovered as the plugin
 * for Trimble FMD application data. It creates the card writer, the exporter, and the
 * field-operation and resource readers for a base folder.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
	[Export(typeof(mpnCardManager))]
	public class AppliedCardManager : mpnFieldOpsCardManager
	{
		#region Members ###############################################################################################

		#region Private
		protected Guid _key;
		protected string _name;
		#endregion
		#endregion

		#region Constructor ###########################################################################################

		public AppliedCardManager()
			: base()
		{
			// The key is fixed; regions read through this manager store it as their
			// CardManagerRef.
			_key = new Guid("{C2E404F9-DC97-4E30-A3F1-D78594FB50B7}");
			_name = "Trimble FMD Application";
		}
		#endregion

		#region Properties ############################################################################################

		public override Guid Key { get { return _key; } }
		public override string Name { get { return _name; } }
		/// <summary>
		/// The reported version is the version of the assembly this class is compiled into.
		/// </summary>
		public override Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
		public override bool CanWriteCards { get { return true; } }
		public override bool CanReadResourcesCards { get { return true; } }
		#endregion

		#region Methods ###############################################################################################

		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Card Interaction ------------------------------------------------------------------------------------------

		public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
		{
			return new CardWriter(baseFolder, configuration, resources, productDataSet, this);
		}

		public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
		{
			return new TrimbleCardExporter(outputPath, export);
		}

		/// <summary>
		/// Returns null rather than an empty reader when the folder holds no applied data, so
		/// callers must check for null.
		/// </summary>
		public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
		{
			var reader = new AppliedCardReader(baseFolder, this, options);
			return reader.HasData ? reader : null;
		}

		public override mpnResourcesCardReader GetResourcesCardReader(string baseFolder, mpnCardOptions options = null)
		{
			return new ResourcesCardReader(baseFolder, this, options);
		}

		public override string ToString()
		{
			return _name;
		}
		#endregion
		#endregion
	}
}
