/*
 * Sets up the base card reader for version 3 application cards with a fixed key, the Application
 * task type, version 3 and the owning manager. CreateCardFileCore supplies GSAppliedCardFile
 * objects that take its arguments unchanged and point back to this reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GS3Application
{
    internal class AppliedCardReader : GSBaseCardReader
    {
        /// <summary>
        /// One static key, shared by every instance of this reader.
        /// </summary>
        private static readonly Guid _key = new Guid("7ffe2932-0eed-4e36-9f85-2fe5f536686a");

        internal AppliedCardReader(string baseFolder, GSBaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, MajorTaskType.Application, 3, manager, options)
        { }

        protected override GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile,
            string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams)
        {
            return new GSAppliedCardFile(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, this);
        }
    }
}
