/*
 * Sets up the base card reader for version 2 cotton harvest with a fixed key, the CottonHarvest
 * task type and version 2. Each card file it creates is a GSHarvestCardFile, the same class the
 * grain and forage readers create, and it is linked back to this reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2CottonHarvest
{
    internal class CottonCardReader : GSBaseCardReader
    {
        private static readonly Guid _key = new Guid("0aefe9b9-97c9-4ef2-8c56-3f1c97942897");

        internal CottonCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, MajorTaskType.CottonHarvest, 2, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile,
            string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSHarvestCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
