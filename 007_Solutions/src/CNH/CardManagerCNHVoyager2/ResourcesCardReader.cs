using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.IO;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using CNHVoyager2;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
	/// <summary>
	/// Summary description for ResourceCardreader.
	/// </summary>
	public class ResourcesCardReader : mpnResourcesCardReader
	{
		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public ResourcesCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
			: base(_key, baseFolder, manager, options)
		{
            _repositoryFolders = new List<string>();

            // Make sure there are text files
			if (EnumerateValidDirectories(BaseFolder, "*.cn1", SearchOption.TopDirectoryOnly).Any())
			{
				// HasData is changed only when a top-level directory matches *.cn1. Passing true
				// stops the scan at the first pattern found.
				HasData = GetFileList(baseFolder, true).Any();
            }
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the set of the card files.
		/// </summary>
		protected override mpnCardFiles FilesCore
		{
			get
			{
                // The full list is built once and then cached. While HasData is false, this
                // returns null.
                if (_files == null && HasData)
                {
                    //  Get the list of card files in this BaseFolder
                    _files = GetFileList(BaseFolder, false);
                }

                return _files;
			}
		}

		#region DEMO

		/// <summary>
		/// GetFileList()
		/// </summary>
		/// <param name="rootFolder"></param>
		/// <returns></returns>
		private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
		{
			var files = new mpnCardFiles();

			try
			{
				if (Directory.Exists(BaseFolder))
				{
					//  Look for all text files present in this directory and subfolders of this directory
					IEnumerable<string> resourceFiles = EnumerateValidFiles(BaseFolder, "*.vy1", SearchOption.AllDirectories);

					//  If any files exist then there is the possibility of valid data
					if (resourceFiles.Any())
					{
						// Each .vy1 file opens its parent folder as a new card instance.
						foreach (var f in resourceFiles)
						{
							var dirInfo = new DirectoryInfo(f).Parent;
							ICNHV2Card card;
							CNHV2ClassFactory.CreateInstanceLic(Globals.LicenseKey, out card);
							card.OpenCard(dirInfo.FullName);
							foreach (ICNHV2Farm farm in card.FarmCollection)
							{
								foreach (ICNHV2Field field in farm.FieldCollection)
								{
									foreach (ICNHV2Guidance guid in field.GuidanceCollection)
									{
										// The key is the folder name without extension, "_" and
										// the pattern SUID. For example, folder "Card01" with SUID
										// 7 gives "Card01_7".
										var file = new ResourcesCardFile(Path.GetFileNameWithoutExtension(dirInfo.Name) + "_" + guid.SUID,
										guid, farm, field, this);
										files.Add(file);
										// When breakOnAny is set, only the first guidance pattern
										// is returned.
										if (breakOnAny)
											return files;
									}

								}
							}
						}
					}
				}

			}
			catch (Exception initException)
			{
				// Errors are logged and whatever files were collected so far are returned.
				_logger.Error("Error in CNH Voyager 2 Resources Reader:  GetFilesCore()", initException);
			}

			return files;
		}

		#endregion

		//  Private Members
		/// <summary>
		/// ReadSetupCore()
		/// </summary>
		/// <returns></returns>
		protected override mpnResourceDataSet ReadSetupCore()
		{
            // Guidance rows from every card file are merged into one data set.
            var dataSet = new mpnResourceDataSet();

            foreach (ResourcesCardFile file in Files)
            {
                dataSet.Merge(file.GuidanceData);
            }

			return dataSet;
		}

		#endregion

		#region Static Members

		#region Private Fields

		private static readonly ILog _logger = LogManager.GetLogger("CNHVoyager2." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name);
        private mpnCardFiles _files;
        private List<string> _repositoryFolders;
		private static readonly Guid _key = new Guid("{C3F5C0CD-33B1-452A-BCFA-657DB211E9A9}");

		#endregion

		#endregion

	}
}
