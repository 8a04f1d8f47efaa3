/*
 * Sets up the base card reader for version 3 grain harvest with a fixed key, the GrainHarvest task
 * type and version 3. CreateCardFileCore builds a GSHarvestCardFile from its arguments unchanged,
 * with this reader as its owner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3GrainHarvest
{
    public class GrainCardReader : GSBaseCardReader
    {
        /// <summary>
        /// A fixed key for this reader, distinct from the key of the version 2 grain reader.
        /// </summary>
        private static readonly Guid _key = new Guid("44d844d5-eb8d-4192-88df-ccda250b96e7");

        public GrainCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            :base(_key, baseFolder, MajorTaskType.GrainHarvest, 3, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile, string profile,
                                                                int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSHarvestCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
