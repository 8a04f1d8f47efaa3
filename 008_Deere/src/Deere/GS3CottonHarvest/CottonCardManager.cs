/*
 * Exported as an mpnCardManager for version 3 cotton harvest cards. Its only override returns a
 * CottonCardReader that is bound to this manager.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3CottonHarvest
{
    [Export(typeof(mpnCardManager))]
    public class CottonCardManager : GSBaseCardManager
    {
        public CottonCardManager()
            : base(new Guid("5ECDF4CD-C882-4EDC-A746-DE7ACC72D8E7"), "Deere GS3 Cotton Harvest")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            // Folder and options pass through to the reader unchanged.
            return new CottonCardReader(baseFolder, this, options);
        }
    }
}
