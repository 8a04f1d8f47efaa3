/*
 * Card reader for grain-harvest cards. It hands the base class a fixed reader key and the
 * GrainHarvest task type, and it builds a RavenGrainCardFile whenever the base asks for a card
 * file.
 */
using System;
using log4net;
using TorraNor.Utilities;
using System.IO;
using TorraNor.Resource.Interfaces;
using TorraNor.Geometry;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UOM;
using TorraNor.Resource.Data;
using TorraNor.FieldOps.FCD;
using TorraNor.GIS;
using TorraNor.Utilities.UI;
using TorraNor.LandeFen.CardManagers.Raven;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class ADVGrainCardReader : ADVBaseCardReader
    {
        /// <summary>
        /// Every instance of this reader passes this same key to the base.
        /// </summary>
        private static readonly Guid _key = new Guid("b7aa7b4c-8cf1-44ac-96c5-cfea6cc88895");
        public ADVGrainCardReader(string baseFolder, RavenBaseCardManager manager, mpnCardOptions options) : base(_key, baseFolder, MajorTaskType.GrainHarvest, manager, options)
        { }
        protected override BaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, DirectoryInfo directoryInfo)
        {
            // The file gets this reader so it can reach the manager through CardReader, for
            // example for the manager key written into each op region.
            return new RavenGrainCardFile(key, fileInfo, directoryInfo, this);
        }
    }
}
