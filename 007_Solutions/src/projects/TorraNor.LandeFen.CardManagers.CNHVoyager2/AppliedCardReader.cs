/*
 * Finds CNH Voyager 2 application tasks under a base folder and wraps each one as an
 * AppliedCardFile. HasData is set only when at least one .vy1 file exists somewhere below
 * BaseFolder and GetFileList also returns entries. CreateCardFile returns null for tasks that
 * LogCardFile.IsApplication rejects.
 */
using System;
using System.IO;
using System.Linq;
using TorraNor.LandeFen.CardManager;
using CNHVoyager2;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    internal class AppliedCardReader : FieldOpsCardReader

    {
        private static readonly Guid _key = new Guid("538DA9E4-4E96-4215-AA47-D1CB76A97A0A");

        internal AppliedCardReader(string baseFolder, ApplicationCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            if (EnumerateValidFiles(BaseFolder, "*.vy1", SearchOption.AllDirectories).Any())
            {
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

        /// <summary>
        /// Reports an empty field-ops type name.
        /// </summary>
        public override string TypeOfFieldOps => "";

        protected internal override mpnCardFile CreateCardFile(string key, DirectoryInfo directoryInfo, ICNHV2Card card,
                                                               ICNHV2Farm farm, ICNHV2Field field, ICNHV2Task task)
        {
            if (!LogCardFile.IsApplication(task)) return null;
            return new AppliedCardFile(key, directoryInfo, card, farm, field, task, this);

        }
    }
}
