/*
 * Sets up a card manager for application data that reads cards but never writes them. It gives the
 * base a fixed key and display name and creates an ADVAppliedCardReader for reading.
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    [Export(typeof(mpnCardManager))]
    public class RavenAppliedCardManager : RavenBaseCardManager
    {
        public RavenAppliedCardManager() : base(new Guid("CED824B3-46BC-487D-BFA3-A414B82A61BB"), "Raven Application")
        { }

        protected override ADVBaseCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            // Passes this manager so the reader can refer back to it.
            return new ADVAppliedCardReader(baseFolder, this, options);
        }

        public override bool CanWriteCards
        {
            get
            {
                return false;
            }
        }
    }
}
