/*
 * Exported as an mpnCardManager for version 2 grain harvest cards. GetCardReaderCore returns a
 * GrainCardReader over the given folder and options, owned by this manager.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2GrainHarvest
{
    [Export(typeof(mpnCardManager))]
    public class GrainCardManager : GSBaseCardManager
    {
        public GrainCardManager() : base(new Guid("EAB9BEF6-42F5-4EE8-B64A-AF0298F3FA0C"), "Deere GS2 Grain Harvest")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            return new GrainCardReader(baseFolder, this, options);
        }
    }
}
