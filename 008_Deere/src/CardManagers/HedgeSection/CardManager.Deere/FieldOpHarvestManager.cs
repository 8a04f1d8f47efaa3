/*
 * Exports a card manager whose CreateCardCore builds a FieldOpHarvestReader. That reader's GetFile
 * wraps a file as a FieldOpHarvestFile only when its metadata operation is exactly "Harvest"; for
 * any other operation it returns null.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UI;
using System;
using System.ComponentModel.Composition;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    [Export(typeof(mpnCardManager))]
    public class FieldOpHarvestManager : FieldOperationsCardManager
    {
        public FieldOpHarvestManager() : base(new Guid("509B44D0-D5A8-4380-B899-18DF5DC80432"), "Deere Field Ops API Harvest")
        {
        }

        protected override FieldOperationsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            return new FieldOpHarvestReader(baseFolder, this, options);
        }
    }

    internal class FieldOpHarvestReader : FieldOperationsCardReader
    {
        private static readonly Guid _key = new Guid("6E6C466D-B901-4DC9-AE99-7CCB7C5F090D");

        public FieldOpHarvestReader(string baseFolder, FieldOperationsCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
        {
        }

        public override string TypeOfFieldOps
        {
            get
            {
                // Always an empty string.
                return "";
            }
        }

        protected override FieldOperationsCardFile GetFile(string key, FileInfo fileInfo, DateTime time, string cropName, FieldOpMetadata metadata)
        {
            // The comparison is ordinal and case-sensitive, so "harvest" is not matched.
            if (metadata.Operation == "Harvest")
            {
                return new FieldOpHarvestFile(key, fileInfo, time, cropName, metadata, this);
            }
            return null;
        }
    }
}
