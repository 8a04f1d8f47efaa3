/*
 * Provides the card manager's identity (a key and name given at construction, and the version of
 * the assembly holding this code) and hands out readers for a card folder. The field-ops reader is
 * built by a subclass through CreateCardCore and returned only when it reports data. A resources
 * reader is always created.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
	{
	public abstract class BaseCardManager : mpnFieldOpsCardManager
		{
		#region Protected Fields
		protected Guid _key;
		protected string _name;

		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		#endregion

		#region Constructors
		protected BaseCardManager(Guid key, string name)
			{
			this._key = key;
			this._name = name;
			}
		#endregion

		#region mpnCardManager Implementation
		public override bool CanReadResourcesCards => true;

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
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
			}

		/// <summary>
		/// Subclasses must override this, because the base version throws, which would make
		/// GetFieldOpsCardReader fail.
		/// </summary>
		protected virtual FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
			{
			throw new NotImplementedException();
			}

		public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
			{
			var returnValue = CreateCardCore(baseFolder, options);

			// Callers get null instead of a reader whose HasData is false.
			return returnValue.HasData ? returnValue : null;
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
		}
	}
