/*
 * Exported as an mpnCardManager for version 3 forage harvest cards. Its only override returns a
 * ForageCardReader that is bound to this manager.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3ForageHarvest
{
    [Export(typeof(mpnCardManager))]
    public class ForageCardManager : GSBaseCardManager
    {
        public ForageCardManager() : base(new Guid("0E348B37-D2E5-45E6-AF74-3DCA25F1471C"), "Deere GS3 Forage Harvest")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            // Folder and options pass through to the reader unchanged.
            return new ForageCardReader(baseFolder, this, options);
        }
    }
}
