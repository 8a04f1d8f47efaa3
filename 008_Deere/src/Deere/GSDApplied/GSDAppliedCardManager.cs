/*
 * Exported as an mpnCardManager for GSD application data. CreateCardCore returns a
 * GSDAppliedCardReader over the base folder, with options that default to null.
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.Deere.GSDApplication
{
    [Export(typeof(mpnCardManager))]
    public class GSDAppliedCardManager : GSDBaseCardManager
    {
        public GSDAppliedCardManager()
            :base(new Guid("73ECD238-035A-4254-92BF-4187C6E9F86B"), "Deere GSD Application")
        {}

        protected override GSDBaseCardReader CreateCardCore(string baseFolder, mpnCardOptions options = null)
        {
            return new GSDAppliedCardReader(baseFolder, this, options);
        }
    }
}
