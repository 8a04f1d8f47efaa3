/*
 * Exported as an mpnCardManager for version 2 cotton harvest cards. Its only override returns a
 * CottonCardReader that is bound to this manager.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2CottonHarvest
{
    [Export(typeof(mpnCardManager))]
    public class CottonCardManager : GSBaseCardManager
    {
        public CottonCardManager()
            : base(new Guid("20944312-3BDE-4493-B53C-B699CC9A9DE7"), "Deere GS2 Cotton Harvest")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            // Folder and options pass through to the reader unchanged.
            return new CottonCardReader(baseFolder, this, options);
        }
    }
}
