/*
 * Grain-harvest card manager, exported through MEF as an mpnCardManager, with a fixed key and
 * display name. It creates one ADVGrainCardReader for each base folder it is given.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using log4net;
using TorraNor.Utilities.UOM;
using TorraNor.Utilities.UI;
using TorraNor.LandeFen.CardManagers.Raven;
using TorraNor.FieldOps;
using TorraNor.Resource.Interfaces;
using TorraNor.GIS;
using TorraNor.FieldOps.FCD;
using TorraNor.Geometry;


namespace TorraNor.LandeFen.CardManagers.Raven
{
    [Export(typeof(mpnCardManager))]
    public class RavenGrainCardManager : RavenBaseCardManager
    {
        public RavenGrainCardManager() : base(new Guid("31E3A796-8F12-43C6-9B61-53CAF4A45B8A"), "Raven Grain Harvest")
        { }
        /// <summary>
        /// Passes itself to the reader so the reader and its card files can reach this manager's
        /// key.
        /// </summary>
        protected override ADVBaseCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            return new ADVGrainCardReader(baseFolder, this, options);
        }
    }
}
