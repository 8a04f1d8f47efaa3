/*
 * Reads application cards. The reader passes the base a fixed key and the Application task type.
 * It builds a RavenAppliedCardFile whenever the base reader asks for a card file.
 */
using TorraNor.Geometry;
using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class ADVAppliedCardReader : ADVBaseCardReader
    {
        private static readonly Guid _key = new Guid("68449cae-796e-4acf-89c0-3949ff25c471");

        public ADVAppliedCardReader(string baseFolder, RavenBaseCardManager manager, CardManager.mpnCardOptions options) :
            base(_key, baseFolder, MajorTaskType.Application, manager, options)
        {

        }

        protected override BaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, DirectoryInfo directoryInfo)
        {
            return new RavenAppliedCardFile(key, fileInfo, directoryInfo, this);
        }
    }

    public class RavenAppliedSensorData
    {
        /// <summary>
        /// Both indexes are nullable, so either can stay unset.
        /// </summary>
        public int? RateColumnIndex { get; set; }
        public int? ProductColumnIndex { get; set; }
    }
}
