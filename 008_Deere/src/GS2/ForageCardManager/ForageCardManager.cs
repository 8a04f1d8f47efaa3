/*
 * Exported as an mpnCardManager for version 2 forage harvest cards. Its only override returns a
 * ForageCardReader that is bound to this manager.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2ForageHarvest
{
    [Export(typeof(mpnCardManager))]
    public class ForageCardManager : GSBaseCardManager
    {
        public ForageCardManager()
            : base(new Guid("414E7EA3-9A3B-4CAC-B527-6A985625E470"), "Deere GS2 Forage Harvest")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            // Folder and options pass through to the reader unchanged.
            return new ForageCardReader(baseFolder, this, options);
        }
    }
}
