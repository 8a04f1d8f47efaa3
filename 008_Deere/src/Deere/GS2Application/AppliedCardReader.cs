/*
 * Sets up the base card reader for version 2 application cards with a fixed key, the Application
 * task type, version 2 and the owning manager. CreateCardFileCore supplies GSAppliedCardFile
 * objects that take its arguments unchanged and point back to this reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS2Application
{
    internal class AppliedCardReader : GSBaseCardReader
    {
        /// <summary>
        /// One static key, shared by every instance of this reader.
        /// </summary>
        private static readonly Guid _key = new Guid("82b610a6-d9e6-4287-8a6a-0b64524e846d");

        internal AppliedCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, MajorTaskType.Application, 2, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile,
            string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSAppliedCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
