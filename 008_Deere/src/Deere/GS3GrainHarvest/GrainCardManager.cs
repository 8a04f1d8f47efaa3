/*
 * Exported as an mpnCardManager for version 3 grain harvest cards. GetCardReaderCore returns a
 * GrainCardReader over the given folder and options, owned by this manager.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3GrainHarvest
{
    [Export(typeof(mpnCardManager))]
    public class GrainCardManager : GSBaseCardManager
    {
        public GrainCardManager() : base(new Guid("3E8DB545-8530-4C55-AF51-12F9DE9A5305"), "Deere GS3 Grain Harvest")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            return new GrainCardReader(baseFolder, this, options);
        }
    }
}
