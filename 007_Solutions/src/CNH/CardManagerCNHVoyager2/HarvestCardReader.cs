using System;
using System.IO;
using TorraNor.LandeFen.CardManager;
using CNHVoyager2;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{

	#region HarvestCardReader Class

	/// <summary>
	/// Summary description for HarvestCardReader.
	/// </summary>
	internal class HarvestCardReader : FieldOpsCardReader
	{
		#region Constructors

		/// <summary>
		/// HasData is changed only when at least one .vy1 file exists anywhere below BaseFolder.
		/// </summary>
		internal HarvestCardReader(string baseFolder, HarvestCardManager manager, mpnCardOptions options)
			: base(_key, baseFolder, manager, options)
		{
            // Make sure there are text files
            // Look for all text files present in this directory and subfolders of this directory
            if (EnumerateValidFiles(BaseFolder, "*.vy1", SearchOption.AllDirectories).Any())
            {
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

		#endregion


		public override string TypeOfFieldOps
		{
			// This reader reports an empty field-ops type.
			get { return ""; }
		}

		protected internal override mpnCardFile
			CreateCardFile
			( string key
			, DirectoryInfo directoryInfo
			, ICNHV2Card card
			, ICNHV2Farm farm
			, ICNHV2Field field
			, ICNHV2Task task
			)
		{

			// Tasks that are not harvest tasks get no card file; null is returned for them.
			if (! LogCardFile.IsHarvest(task)) return null;
			return new HarvestCardFile(key, directoryInfo, card, farm, field, task, this);
		}

        /// <summary>
        /// A fixed key for this reader, passed to the base constructor.
        /// </summary>
        private static readonly Guid _key = new Guid( "{538DA9E4-4E96-4215-AA47-D1CB76A97A0A}" );

	}

	#endregion

}
