/*
 * Sets up the base card reader for version 2 forage harvest with a fixed key, the ForageHarvest
 * task type and version 2. Each card file it creates is a GSHarvestCardFile, the same class the
 * grain and cotton readers create, and it is linked back to this reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2ForageHarvest
{
    internal class ForageCardReader : GSBaseCardReader
    {
        private static readonly Guid _key = new Guid("6aecfa65-8962-4d5b-b603-eb9d61bf95c7");

        internal ForageCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, MajorTaskType.ForageHarvest, 2, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile,
            string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSHarvestCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
