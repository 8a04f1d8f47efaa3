/*
 * Sets up the base card reader for version 2 grain harvest with a fixed key, the GrainHarvest task
 * type and version 2. CreateCardFileCore builds a GSHarvestCardFile from its arguments unchanged,
 * with this reader as its owner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2GrainHarvest
{
    public class GrainCardReader : GSBaseCardReader
    {
        /// <summary>
        /// A fixed key for this reader, distinct from the key of the version 3 grain reader.
        /// </summary>
        private static readonly Guid _key = new Guid("1aed93f5-ac84-4fc4-a60f-19c46c56eaef");

        public GrainCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            :base(_key, baseFolder, MajorTaskType.GrainHarvest, 2, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile, string profile,
                                                                int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSHarvestCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
