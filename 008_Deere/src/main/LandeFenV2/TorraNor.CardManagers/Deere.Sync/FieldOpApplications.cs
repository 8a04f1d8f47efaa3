using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using System.IO;
using log4net;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    [Export(typeof(mpnCardManager))]
    public class FieldOpAppManager : FieldOperationsCardManager
    {
        public FieldOpAppManager() : base(new Guid("6EB3769E-07B1-4189-B5E3-E12C3A4F99B7"), "Deere Field Ops API As-Applied") { }
        protected override FieldOperationsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            return new FieldOpAppReader(baseFolder, this, options);
        }
    }

    class FieldOpAppReader : FieldOperationsCardReader
    {
        static private Guid _key = new Guid("30F51419-44D8-42C1-B7A3-8817878FDD4F");
        public FieldOpAppReader(string baseFolder, FieldOperationsCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options) { }
        public override string TypeOfFieldOps => "";
        protected override FieldOperationsCardFile GetFile(string key, FileInfo fileInfo, DateTime time, string cropName, FieldOpMetadata metadata)
        {
            return metadata.Operation != "Harvest" || metadata.Operation == "Tillage" ?
                new FieldOpAppFile(key, fileInfo, time, cropName, metadata, this) : (FieldOperationsCardFile)null;
        }
    }

}
