/*
 * Card reader for GSD grain harvest cards. It gives the base reader its own fixed key and the
 * GrainHarvest task type, and builds a GSDGrainCardFile, bound back to this reader, for each file
 * stream the base hands it.
 */
using System;
using System.IO;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere.GSDGrainHarvest
{
    public class GSDGrainCardReader : GSDBaseCardReader
    {
        /// <summary>
        /// Fixed key of this reader, separate from the manager's key.
        /// </summary>
        private static readonly Guid _key = new Guid("343c809a-e51c-4e72-be63-5ee321890885");
        
        public GSDGrainCardReader(string baseFolder, GSDBaseCardManager manager, mpnCardOptions options) : base(_key, baseFolder, MajorTaskType.GrainHarvest, manager, options)
        {
        }

        /// <summary>
        /// The reader passes itself so the file can reach the card manager through CardReader.
        /// </summary>
        protected override GSDBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, GSDStream stream, string subFolder)
        {
            return new GSDGrainCardFile(key, fileInfo, stream, subFolder, this);
        }
    }
}
