/*
 * Sets up the GSD base reader with a fixed key and the Application task type; unlike the version 2
 * and 3 readers, it passes no version. Every card file it creates is a GSDAppliedCardFile that
 * carries the given stream and subfolder.
 */
using JohnDeere.EIC.Models.GSx.Enums;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using TorraNor.LandeFen.CardManager;
using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Deere.GSDApplication
{
    public class GSDAppliedCardReader : GSDBaseCardReader
    {
        private static readonly Guid _key = new Guid("4383e908-47e2-4b97-a0f3-0c33dc116b06");

        public GSDAppliedCardReader(string baseFolder, GSDBaseCardManager manager, mpnCardOptions options)
            :base(_key, baseFolder, MajorTaskType.Application, manager, options)
        { }

        protected override GSDBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, GSDStream stream, string subFolder)
        {
            return new GSDAppliedCardFile(key, fileInfo, stream, subFolder, this);
        }
    }
}
