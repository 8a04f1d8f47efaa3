/*
 * Registers the manager for version 3 application cards through a MEF Export as mpnCardManager. It
 * hands out an AppliedCardReader and a GSCardWriter, both built for version 3 and both given this
 * manager as their owner.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3Application
{
    [Export(typeof(mpnCardManager))]
    public class ApplicationCardManager : GSBaseCardManager
    {
        public ApplicationCardManager()
            :base(new Guid("578A6A74-841D-4DA9-B135-4F70C2A54552"), "Deere GS3 Application")
        {}

        protected override GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options)
        {
            return new AppliedCardReader(baseFolder, this, options);
        }

        protected override GSCardWriter GetCardWriterCore(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            // The 3 matches the version that the paired AppliedCardReader passes to its base
            // reader.
            return new GSCardWriter(baseFolder, configuration, resources, productDataSet, 3, this);
        }

        public override bool CanWriteCards => true;
    }
}
