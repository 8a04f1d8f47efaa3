/*
 * Registers the ISO application data card manager for MEF discovery as an mpnCardManager, with a
 * fixed key and display name. It supplies a CardWriter for writing and an AppliedCardReader for
 * reading, created through the CreateCardCore hook of BaseCardManager.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    [Export(typeof(mpnCardManager))]
    public class AppliedCardManager : BaseCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AppliedCardManager()
            : base(new Guid("2D540824-36F1-463E-8FC4-36EC78B3296E"),
            "ISO TaskData Application")
        {
        }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new CardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        /// <summary>
        /// Writing is offered unconditionally.
        /// </summary>
        public override bool CanWriteCards
        {
            get { return true; }
        }

        public override string ToString()
        {
            return _name;
        }

        protected override FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            return new AppliedCardReader(baseFolder, this, options);
        }
    }
}
