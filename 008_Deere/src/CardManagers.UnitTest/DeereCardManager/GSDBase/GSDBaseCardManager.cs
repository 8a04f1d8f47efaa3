/*
 * Base for GSD card managers that keeps the key and name given at construction and reports the
 * executing assembly's version. It asks the derived class for a reader and hands that reader out
 * only if it found matching data.
 */
using System;
using System.Reflection;

using TorraNor.LandeFen.CardManager;

using log4net;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public abstract class GSDBaseCardManager : mpnFieldOpsCardManager
	{

		private static readonly ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected Guid _key;
		protected String _name;

		public GSDBaseCardManager(Guid key, String name)
		{
			_key = key;
			_name = name;
		}

		public override Guid Key
		{
			get { return _key; }
		}

		public override String Name
		{
			get { return _name; }
		}

		public override Version Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		protected abstract GSDBaseCardReader CreateCardCore(String baseFolder, mpnCardOptions options = null);

		/// <summary>
		/// Returns null rather than an empty reader when the card holds no GSD file of the reader's
		/// task type.
		/// </summary>
		public override mpnFieldOpsCardReader GetFieldOpsCardReader(String baseFolder, mpnCardOptions options = null)
		{
			var reader = CreateCardCore(baseFolder, options);
			if (((GSDBaseCardReader)reader).HasData)
				return reader;

			return null;
		}

		public override String ToString()
		{
			return _name;
		}
	}
}
