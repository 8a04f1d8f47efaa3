/*
 * Exports the GSD grain harvest card manager through MEF as an mpnCardManager, under a fixed key
 * and display name, and has it build GSDGrainCardReader instances.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GSDGrainHarvest
{
    [Export(typeof(mpnCardManager))]
    public class GSDGrainCardManager : GSDBaseCardManager
    {
        public GSDGrainCardManager()
            : base(new Guid("EE636764-4427-4185-A5CB-2FD2D80922C9"), "Deere GSD Grain Harvest")
        {
        }

        /// <summary>
        /// Options may be null and are passed through unchanged.
        /// </summary>
        protected override GSDBaseCardReader CreateCardCore(string baseFolder, mpnCardOptions options = null)
        {
            return new GSDGrainCardReader(baseFolder, this, options);
        }
    }
}
