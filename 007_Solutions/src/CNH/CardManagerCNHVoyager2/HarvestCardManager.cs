/*
 * Registers, by MEF export, a card manager with a fixed key and display name whose card readers
 * are HarvestCardReader instances over the given base folder and options.
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
	/// <summary>
	/// Represents a HarvestCardManager
	/// </summary>
	[Export(typeof(mpnCardManager))]
	public class HarvestCardManager : BaseCardManager
	{
		
		public HarvestCardManager()
			: base(new Guid("{9E7FA022-9CD6-4091-86C4-3C112448D6E7}"), "CNH Voyager2 Harvest")
		{            
		}

		protected override FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
		{
			return new HarvestCardReader(baseFolder, this, options);
		}
	}
}
