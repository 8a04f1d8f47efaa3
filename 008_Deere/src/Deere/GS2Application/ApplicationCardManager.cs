/*
 * Registers the manager for version 2 application cards through a MEF Export as mpnCardManager. It
 * hands out an AppliedCardReader and a GSCardWriter, both built for version 2 and both given this
 * manager as their owner.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2Application
{
    [Export(typeof(mpnCardManager))]
    public class ApplicationCardManager : GSBaseCardManager
    {
        public ApplicationCardManager()
            : base(new Guid("AC115DD0-5C17-478E-9F84-CF9CFAF86DAA"), "Deere GS2 Application")
        { }

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            return new AppliedCardReader(baseFolder, this, options);
        }

        protected override GSCardWriter GetCardWriterCore(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            // The 2 matches the version that the paired AppliedCardReader passes to its base
            // reader.
            return new GSCardWriter(baseFolder, configuration, resources, productDataSet, 2, this);
        }

        public override bool CanWriteCards => true;
    }
}
