/*
 * Sets up the base card reader for version 3 cotton harvest with a fixed key, the CottonHarvest
 * task type and version 3. Each card file it creates is a GSHarvestCardFile, the same class the
 * grain and forage readers create, and it is linked back to this reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3CottonHarvest
{
    internal class CottonCardReader : GSBaseCardReader
    {
        private static readonly Guid _key = new Guid("ba122b5a-267e-4571-9ad0-f765bbcd90b3");

        internal CottonCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, MajorTaskType.CottonHarvest, 3, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile,
            string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSHarvestCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
