/*
 * Base reader for GreenStar 2 and GreenStar 3 cards. It finds card folders under BaseFolder with a
 * path regex and opens each with the vendor model factory, once per profile on version 3. Every
 * log whose task kind matches TaskType is wrapped as a card file. GreenStarVersion, set in the
 * constructor before the first scan, selects the regex, root folder, key format, common-file
 * copying and output subfolder layout. The constructor scans only until one file is found, to set
 * HasData, and FilesCore runs the full scan on first use. Archive and SplitData copy .fdl/.fdd
 * pairs, .fdr files and common files into output folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TorraNor.FieldOps;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.Models.RCD.Enums;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public abstract partial class GSBaseCardReader : mpnFieldOpsCardReader
	{
		/// <summary>
		/// Cache for FilesCore, null until the first full scan.
		/// </summary>
		protected mpnCardFiles _files;

		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Fixed host id passed to both the GS2 and GS3 model factories.
		/// </summary>
		private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

		/// <summary>
		/// Matches paths that contain an RCD folder and rejects any path containing \GS3_2630, so
		/// GS3 cards are not read as GS2. The "card" group holds the drive or UNC prefix plus the
		/// folders before RCD, e.g. C:\data\RCD\Log gives C:\data\.
		/// </summary>
		private static readonly string GS2 =
		@"^(?!.*\\GS3_2630)         # Negative lookahead - see note above
               (?<card>                 # Named capture group that identifies the card location
               (?:[a-zA-Z]:\\|\\\\)     # Start the string with either single-char drive or UNC path
               (?:[^\:*?<>""|]+\\)*)    # Zero or more directory(s) (with trailing backslash)
               (?:RCD)                  # We must have RCD folder
               (?:\\[^\:*?<>""|]+)*     # We can have any number of folders between the RCD folder
                                        # and data files
             $";

		/// <summary>
		/// Requires GS3_2630, at least one folder, then RCD\EIC, e.g. C:\GS3_2630\M1\RCD\EIC\Data
		/// gives a "card" group of C:\.
		/// </summary>
		private static readonly string GS3 =
			@"^(?<card>                 # Named capture group that identifies the card location
               (?:[a-zA-Z]:\\|\\\\)     # Start the string with either single-char drive or UNC path
               (?:[^\:*?<>""|]+\\)*)    # Zero or more directory(s) (with trailing backslash)
               (?:GS3_2630)             # We must have at least one GS3_2630 folder
               (?:\\[^\:*?<>""|]+)      # We need at least one folder separating GS3_2630 and RCD
               (?:\\RCD\\EIC)           # We must have RCD\EIC
               (?:\\[^\:*?<>""|]+)*     # We can have any number of folders between the RCD\EIC folder
                                        # and data files
            $";

		/// <summary>
		/// Property names registered in GetFileList; CardID is also filled per file in LoadFiles.
		/// </summary>
		internal const string SizePropertyName = "FileSize";
		internal const string ProfilePropertyName = "Profile";
		internal const string CardIDPropertyName = "CardID";

		public override string TypeOfFieldOps => "";

		/// <summary>
		/// Only files whose MajorTaskType equals this are kept, and ProcessOneFileType reads them
		/// according to it.
		/// </summary>
		internal MajorTaskType TaskType
		{
			get;
			set;
		}

		/// <summary>
		/// A value of 3 selects the GS3 layout; any other value is handled as GS2.
		/// </summary>
		protected int GreenStarVersion
		{
			get;
			set;
		}

		/// <summary>
		/// The version must be set before GetFileList runs, because the scan depends on it.
		/// </summary>
		protected GSBaseCardReader(Guid key, string baseFolder, MajorTaskType taskType, int greenStarVersion, GSBaseCardManager manager, mpnCardOptions options)
			: base(key, baseFolder, manager, options)
		{
			TaskType = taskType;
			GreenStarVersion = greenStarVersion;

			// SplitData falls back to this 10 MB limit when no size is passed.
			SplitDefinition = new SplitParameters
			{
				
				DataSizeMB = 10
			};

			// A scan that stops at the first matching file is enough to decide HasData.
			this.HasData = this.GetFileList(this.BaseFolder, true).Any();
		}
		
		#region Abstract code

		/// <summary>
		/// When HasData is false, no scan runs and _files is returned unchanged.
		/// </summary>
		protected override mpnCardFiles FilesCore
		{
			get
			{
				if ((_files is null) && HasData)
				{
					_files = this.GetFileList(this.BaseFolder, false);
				}

				return _files;
			}
		}

		private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
		{
			mpnCardFiles files = new mpnCardFiles();
			files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.GrowerPropertyName, typeof(string), 25);
			files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FarmPropertyName, typeof(string), 25);
			files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FieldPropertyName, typeof(string), 25);
			files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof(string), 4);
			files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.DatePropertyName, typeof(string), 25);
			files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), 25);
			files.PropertyDefinitions.AddPropertyDefinition(ProfilePropertyName, typeof(string), 25);
			files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), 25);

			string root = rootFolder;
			// A bare drive such as "E:\" is narrowed to "E:\GS3_2630" or "E:\RCD"; any other
			// folder is searched as given.
			if (rootFolder.EndsWith(":") || rootFolder.EndsWith(@":\"))
			{
				if (GreenStarVersion == 3)
				{
					root = Path.Combine(rootFolder, "GS3_2630");
				}
				else
				{
					root = Path.Combine(rootFolder, "RCD");
				}

				// An absent drive returns the empty list with its property definitions.
				if (!Directory.Exists(rootFolder))
				{
					// Nothing to do
					return files;
				}
			}

			try
			{
				if (Directory.Exists(root))
				{
					foreach (string folder in this.GetCardLocations(root, "*.fdl"))
					{
						if (Directory.Exists(folder))
						{
							try
							{
								if (GreenStarVersion == 3)
								{
									// Each available profile is selected before LoadFiles creates
									// the model, so a log can be added once per profile.
									GS3ModelFactory modelFactory = GS3ModelFactory.Create(folder, _hostID, true, false);

									// Load once for each profile
									foreach (var profile in modelFactory.AvailableProfiles)
									{
										modelFactory.SelectProfile(profile);
										LoadFiles(files, modelFactory, profile, folder, breakOnAny);
									}
								}
								else
								{
									GS2ModelFactory modelFactory2 = GS2ModelFactory.Create(folder, _hostID, true, false);
									LoadFiles(files, modelFactory2, null, folder, breakOnAny);
								}
							}
							catch (Exception e)
							{
								_logger.Error($"Error reading GS files: {e.Message}", e);
							}
						}

						// In quick-scan mode, the first folder that produced any file ends the
						// search.
						if (breakOnAny && files.Any())
						{
							break;
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error in " + this.Name + " Card Manager GetFilesCore(): " + e.Message, default(mpnLogMsgType), e);
			}

			return files;
		}

		/// <summary>
		/// Builds the model from the factory and turns each RCDLogFile log stream into a card file
		/// keyed by its .fdd path. flagStreams is null when the streams are not an
		/// IList&lt;IFieldFlagStream&gt;. Files of another task type are skipped. With breakOnAny,
		/// the method returns after the first kept file.
		/// </summary>
		private void LoadFiles(mpnCardFiles files, RcdModelFactory factory, string profile, string cardId, bool breakOnAny)
		{
			var allModels = factory.CreateCardModel();
			var modelLog = allModels.GetStreams(TargetStreamType.Log);
			IList<IFieldFlagStream> flagStreams = allModels.GetStreams(TargetStreamType.FieldFlags) as IList<IFieldFlagStream>;

			_logger.Debug($"BaseFolder = '{this.BaseFolder}'");

			if (modelLog != null)
			{
				foreach (IRcdStream stream in modelLog)
				{
					ILogStream log = (ILogStream)stream;

					try
					{
						if (log is RCDLogFile rcdLog)
						{
							// The card's FileInfo and key refer to the .fdd companion, not to the
							// log path.
							FileInfo fileInfo = new FileInfo(Path.ChangeExtension(rcdLog.FilePath, ".fdd"));
							string key = this.GetStandardFileKey(fileInfo);
							_logger.Debug($"LoadFiles: path = '{fileInfo.FullName}', key = '{key}'");
							GSBaseCardFile card = CreateCardFileCore(key, fileInfo, rcdLog, profile, GreenStarVersion, flagStreams);
							card.CardID = cardId;
							// Need to do this so it can be used directly, see where Set
							card.Properties.Set(CardIDPropertyName, cardId);

							// Only want the files that that match the card type
							if (card.MajorTaskType == TaskType)
							{
								files.Add(card);

								if (breakOnAny)
								{
									return;
								}
							}
						}
					}
					catch (Exception e)
					{
						_logger.Error("GS Card Reader - Failed File:  " + log.Name + "  " + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Trims the base key to start at the GS3_2630 or RCD segment, so the same card gives the
		/// same key on any drive or mount. For example, E:\Cards\RCD\Log1\a.fdd becomes
		/// RCD\Log1\a.fdd. Without a match, the key is returned unchanged.
		/// </summary>
		protected override string GetStandardFileKey(FileInfo fileInfo)
		{
			string key = base.GetStandardFileKey(fileInfo);

			string matchString;
			if (GreenStarVersion == 3)
			{
				matchString = @"\bGS3_2630\\.*";
			}
			else
			{
				matchString = @"\bRCD\\.*";
			}

			Match m = Regex.Match(key, matchString);
			if (m.Success)
			{
				key = m.Value;
			}

			return key;
		}

		#endregion

		#region Summary

		/// <summary>
		/// Lists each distinct CardID among the selected files. Its statistics cover all files of
		/// that card, selected or not. A file without a Date makes Min or Max throw, and the empty
		/// catch then returns the text built so far.
		/// </summary>
		public override string GetSummary()
		{
			StringBuilder summary = new StringBuilder();
			try
			{
				summary.Append(mpnCardSummaryFormatter.FormatTitle(this.Name, "green"));

				IList<string> cards = this.Files.Where(c => c.Selected).Select(c => c.CardID).Distinct().ToList();
				summary.Append(mpnCardSummaryFormatter.FormatCardCount(cards.Count));

				foreach (string card in cards)
				{
					summary.Append(mpnCardSummaryFormatter.FormatCardLocation(card));

					IList<GSBaseCardFile> cardFiles = this.Files.Where(c => c.CardID == card).Cast<GSBaseCardFile>().ToList();

					int selectedFileCount = cardFiles.Count(c => c.Selected);
					DateTime firstFileDate = cardFiles.Min(c => c.Date.Value);
					DateTime lastFileDate = cardFiles.Max(c => c.Date.Value);
					IEnumerable<DateTime> fileDates =
						(from c in cardFiles.OrderBy(c => c.Date)
						 select c.Date.Value).Distinct();
					IEnumerable<string> fileGrowers =
						(from c in cardFiles
						 where c.Grower != null
						 select c.Grower).Distinct();

					IEnumerable<int> fileYears =
						(from c in cardFiles
							where (c.Season.TryParse(default(int?)) > 0)
							select c.Season.TryParse(default(int?)).Value).Distinct();

					summary.Append(mpnCardSummaryFormatter.FormatGrowers(fileGrowers));
					summary.Append(mpnCardSummaryFormatter.FormatCropYears(fileYears));
					summary.Append(mpnCardSummaryFormatter.FormatFileTimeline(cardFiles.Count, firstFileDate, lastFileDate));
					summary.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected",
																					selectedFileCount, cardFiles.Count)));
					summary.Append(mpnCardSummaryFormatter.FormatDates(fileDates));
				}

				summary.Append(mpnCardSummaryFormatter.FormatTrademark());
			}
			catch
			{
			}

			return summary.ToString();
		}

		#endregion

		#region Read Files

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			return this.ProcessOneFileType(callback);
		}

		#endregion

		#region Archive

		public override bool CanSplitData { get { return true; } }

		/// <summary>
		/// Copies every .fdl under the source, in path order, into numbered subfolders 0, 1, 2 and
		/// so on. Each subfolder is started when the running .fdl+.fdd size passes the limit in MB.
		/// With a 10 MB limit and three 4 MB pairs, pairs one and two go to 0 (8 MB) and pair three
		/// makes 12 MB and opens 1. A pair larger than the limit still gets its own folder.
		/// </summary>
		public override List<string> SplitData(string sourceDataLocation, string outputDirectory,
			double? splitSizeInMB = null, int? splitFilesCount = null)
		{
			long currentCardSize = 0;
			string currentOutputSubDirectory = null;
			var currentSubDirIndex = 0;
			var splitDirectories = new List<string>();

			//order file list by ...oemdataview/<number>/MACHCD/filename.<filetype>
            var filesByDirectory =  Directory.GetFiles(sourceDataLocation, "*.fdl", SearchOption.AllDirectories).OrderBy(filename => filename);

			foreach (string sourceFilePath in filesByDirectory)
			{
				//get the file sizes
				var fdlFileInfo = new FileInfo(sourceFilePath);
				currentCardSize += fdlFileInfo.Length;

				long fddFileSize = 0;
				var fddFileInfo = new FileInfo(Path.ChangeExtension(sourceFilePath, ".fdd"));
				if (fddFileInfo.Exists)
				{
					fddFileSize = fddFileInfo.Length;
				}
				currentCardSize += fddFileSize;

				string outputFile;
				if ((currentOutputSubDirectory == null) ||
					(currentCardSize > (splitSizeInMB ?? this.SplitDefinition.DataSizeMB) * 1024 * 1024))
				{
					currentOutputSubDirectory = Path.Combine(outputDirectory, (currentSubDirIndex++).ToString());
					// Add plus overhead of filesystem device
					currentCardSize = fdlFileInfo.Length + fddFileSize;

					// Create subdirectory
					Directory.CreateDirectory(currentOutputSubDirectory);

					splitDirectories.Add(currentOutputSubDirectory);

					// grab common ver and fds
					outputFile = Path.Combine(currentOutputSubDirectory, GetCardOutputSubfolder(sourceFilePath));
					// Common files are copied only once per new split folder, before the first
					// pair lands there.
					Directory.CreateDirectory(outputFile);

					CopyCommonFiles(sourceFilePath, outputFile);
				}

				// Create subdirectory
				outputFile = Path.Combine(currentOutputSubDirectory, GetCardOutputSubfolder(sourceFilePath));
				Directory.CreateDirectory(outputFile);

				// Copy file to current stagging out folder
				CopyFiles(sourceFilePath, outputFile);
			}

			return splitDirectories;
		}
		/// <summary>
		/// Copies selected files in CardID order into archive sets found by task name and season. A
		/// new set is created when none exists, when ShouldSplitArchive asks for one (unless
		/// disableSplitting is set), or when the card changes. For example, cards A then B with the
		/// same task and season give two sets. Each new set first receives the common files.
		/// </summary>
		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData,
			string comment, int? cropYear, bool disableSplitting = false)
		{
			var cb = new mpnCallbackForwarder(callback);

			var result = new mpnArchiveResult(archive);

			// The progress total counts all files, including unselected ones.
			cb.ShowProgress(0, this.Files.Count, "Copying FDL pairs");

			string cardId = string.Empty;

			try
			{
				var cardPairsToCopysByCardId =
				  from c in this.Files.OrderBy(c => c.CardID)
				  where c.Selected
				  select c;

				foreach (mpnCardFile file in cardPairsToCopysByCardId)
				{
					string season = file.Season;
					string taskName = file.Task;

					try
					{
						if (!cb.Increment())
						{
							break;
						}

						string fdlFile = file.FullPath;
						// The archive key is the bare file name, so with onlyNewData a name
						// already in the archive skips the file.
						string fileKey = Path.GetFileNameWithoutExtension(fdlFile);
						if (!onlyNewData || !archive.HasFile(CardManager.Key, fileKey))
						{
							var disableSplit = false;

							ArchiveDataSet.ArchiveSetRow archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);
							_logger.Debug($"taskName = '{taskName}', season = '{season}', archiveSet = {archiveSet?.ArchiveSetKey.ToString() ?? "null"}");

							if (archiveSet != null)
							{
								if (!disableSplit && !disableSplitting && ShouldSplitArchive(archiveSet))
								{
									disableSplit = true;
								}
								if (!disableSplit && cardId != file.CardID)
								{
									disableSplit = true;
								}
							}

							cardId = file.CardID;

							string rcdSubfolder = this.GetCardOutputSubfolder(fdlFile);
							if ((archiveSet == null) || disableSplit)
							{
								archiveSet = this.CreateArchiveSet(archive, file, cropYear, taskName, comment);
								result.ArchiveSets.Add(archiveSet);
								_logger.Debug($"Created new archiveSet {archiveSet.ArchiveSetKey}");

								string rcdFolder = Path.Combine(archiveSet.RawFolder, rcdSubfolder);
								if (!Directory.Exists(rcdFolder))
								{
									Directory.CreateDirectory(rcdFolder);
								}

								this.CopyCommonFiles(fdlFile, rcdFolder);
							}

							string rcdFolder1 = Path.Combine(archiveSet.RawFolder, rcdSubfolder);
							if (!Directory.Exists(rcdFolder1))
							{
								Directory.CreateDirectory(rcdFolder1);
							}

							CopyFiles(fdlFile, rcdFolder1);

							string fddFile = Path.ChangeExtension(fdlFile, ".fdd");

							// Each size is truncated to KB separately: a 1500-byte .fdl and an
							// 800-byte .fdd record 1 + 0 = 1.
							int fileSize = (int)(new FileInfo(fdlFile).Length / 1024 + (File.Exists(fddFile) ? new FileInfo(fddFile).Length / 1024 : 0));

							// The copy above has already overwritten any earlier copy; this check
							// only keeps the set from listing a key twice.
							if (!archiveSet.ContainsFile(archiveSet.ArchiveSetKey, fileKey))
							{
								_logger.Debug($"Adding file to archiveSet {archiveSet.ArchiveSetKey}: fileKey = '{fileKey}', fdlFile = '{fdlFile}'");
								archiveSet.AddFile(fileKey, fileSize);
							}
							else
							{
								_logger.Warn($"Skipping file already added to archiveSet: '{fdlFile}'");
							}
						}
					}
					catch (Exception ex)
					{
						// A failure here is logged and the loop moves on to the next file.
						_logger.Error(ex.Message);
						// Attempt next file
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex.Message);
			}

			cb.EndProgress();

			return result;
		}

		/// <summary>
		/// On GS3, walks the source folder and the parent of rcdFolder up to their nearest EIC (or
		/// else RCD) folder and copies global.ver and setup.fds there. Each directory holding
		/// HID*.TXT under the source GS3_2630 root is then mirrored under the output GS3_2630 root.
		/// On GS2, both files go straight into rcdFolder. File.Copy here does not overwrite, so an
		/// existing destination file throws.
		/// </summary>
		private void CopyCommonFiles(string fdlFile, string rcdFolder)
		{
			if (this.GreenStarVersion == 3)
			{
				// Walk incoming and output folders up to the EIC (or RCD) folder and copy global.ver, setup.fds
				string folderName = Path.GetDirectoryName(fdlFile);
				if (folderName.Contains("EIC"))
				{
					while (!folderName.EndsWith("EIC"))
					{
						folderName = Path.GetDirectoryName(folderName);
					}
				}
				else if (folderName.Contains("RCD"))
				{
					while (!folderName.EndsWith("RCD"))
					{
						folderName = Path.GetDirectoryName(folderName);
					}
				}

				string outFolder = Path.GetDirectoryName(rcdFolder);
				if (outFolder.Contains("EIC"))
				{
					while (!outFolder.EndsWith("EIC"))
					{
						outFolder = Path.GetDirectoryName(outFolder);
					}
				}
				else if (outFolder.Contains("RCD"))
				{
					while (!outFolder.EndsWith("RCD"))
					{
						outFolder = Path.GetDirectoryName(outFolder);
					}
				}

				string file = Path.Combine(folderName, "global.ver");
				if (File.Exists(file))
				{
					File.Copy(file, Path.Combine(outFolder, "global.ver"));
				}

				file = Path.Combine(folderName, "setup.fds");
				if (File.Exists(file))
				{
					File.Copy(file, Path.Combine(outFolder, "setup.fds"));
				}

				string GS3base = folderName;
				if (GS3base.Contains("GS3_2630"))
				{

					while (!GS3base.EndsWith("GS3_2630"))
					{
						GS3base = Path.GetDirectoryName(GS3base);
					}
				}

				string outBase = outFolder;
				if (outFolder.Contains("GS3_2630"))
				{
					while (!outBase.EndsWith("GS3_2630"))
					{
						outBase = Path.GetDirectoryName(outBase);
					}
				}

				// The set keeps a directory holding several HID files from being copied more than
				// once.
				var hidFiles = new HashSet<string>();
				var hidCard = Directory.GetFiles(GS3base, "HID*.TXT", SearchOption.AllDirectories);
				if (hidCard.Any())
				{
					foreach (var csf in hidCard)
					{
						var thisOne = new FileInfo(csf);
						hidFiles.Add(thisOne.DirectoryName);
					}

					foreach (var hidT in hidFiles)
					{
						// Adding 9 skips "GS3_2630" plus its separator, so E:\GS3_2630\M1\HID
						// yields M1\HID.
						var index = hidT.LastIndexOf($"GS3_2630{Path.DirectorySeparatorChar}") + 9;
						var path = hidT.Substring(index);
						var hidOutput = Path.Combine(outBase, path);
						mpnDirectory.CopyDirectory(hidT, hidOutput);
					}
				}
			}
			else
			{
				var file = Path.Combine(Path.GetDirectoryName(fdlFile), "global.ver");
				if (File.Exists(file))
				{
					File.Copy(file, Path.Combine(rcdFolder, "global.ver"));
				}

				file = Path.Combine(Path.GetDirectoryName(fdlFile), "setup.fds");
				if (File.Exists(file))
				{
					File.Copy(file, Path.Combine(rcdFolder, "setup.fds"));
				}
			}
		}
		// Copies fdl and fdd passed in as part of fdlFile to folder passed in via rcdFolder
		private static void CopyFiles(string fdlFile, string rcdFolder)
		{
			//get the file name of the fdl file set
			string localFilePath = Path.Combine(rcdFolder, Path.GetFileNameWithoutExtension(fdlFile));

			//copy the files
			File.Copy(fdlFile, localFilePath + ".fdl", true);

			// Every .fdr in the source folder is copied, not only one matching the .fdl name, and
			// existing copies are overwritten.
			string fddFilePath = Path.ChangeExtension(fdlFile, ".fdd");
			if (File.Exists(fddFilePath))
			{
				File.Copy(fddFilePath, localFilePath + ".fdd", true);
			}

			// Also copy any fdr files
			string[] fdrFiles = Directory.GetFiles(Path.GetDirectoryName(fdlFile), "*.fdr", SearchOption.TopDirectoryOnly);
			foreach (string fdr in fdrFiles)
			{
				if (File.Exists(fdr))
				{
					string destination = Path.Combine(rcdFolder, Path.GetFileName(fdr));

					//copy the files
					File.Copy(fdr, destination, true);
				}
			}
		}

		/// <summary>
		/// Gives the path under an output folder where a file's pair is placed.
		/// </summary>
		private string GetCardOutputSubfolder(string fdlFile)
		{
			string rcdSubfolder;
			if (this.GreenStarVersion == 3)
			{
				// Keep the folder hierarchy starting at the last GS3_2630 folder, e.g. GS3_2630\...\RCD\EIC\...
				rcdSubfolder = Path.GetDirectoryName(fdlFile);

				// E:\Backup\GS3_2630\M1\RCD\EIC\Data\a.fdl loses E: and Backup and becomes
				// GS3_2630\M1\RCD\EIC\Data.
				while (!rcdSubfolder.StartsWith("GS3_2630"))
				{
					var thishierarchy = rcdSubfolder.Split(Path.DirectorySeparatorChar);
					rcdSubfolder = rcdSubfolder.Remove(0, thishierarchy[0].Length + 1);
				}

				var machineFolderHierarchy = rcdSubfolder.Split(Path.DirectorySeparatorChar);
				// The next loop moves past directly repeated segments, e.g. GS3_2630\GS3_2630\M1
				// becomes GS3_2630\M1.
				var taskDirectory = rcdSubfolder.Remove(0, machineFolderHierarchy[0].Length + 1);

				while (taskDirectory.StartsWith("GS3_2630"))
				{
					rcdSubfolder = taskDirectory;

					machineFolderHierarchy = taskDirectory.Split(Path.DirectorySeparatorChar);
					taskDirectory = taskDirectory.Remove(0, machineFolderHierarchy[0].Length + 1);
				}
			}
			else
			{
				// Keep only the folder that holds the fdl/fdd pair
				rcdSubfolder = Path.GetFileName(Path.GetDirectoryName(fdlFile));
			}

			// On GS2, E:\RCD\Log1\a.fdl gives just Log1.
			return rcdSubfolder;
		}
		#endregion

		/// <summary>
		/// Picks the GS3 or GS2 pattern and returns the locations found for the file pattern; on
		/// error it logs and returns an empty list.
		/// </summary>
		private IList<string> GetCardLocations(string rootFolder, string targetFilePattern)
		{
			string pattern = GreenStarVersion == 3 ? GS3 : GS2;
			List<string> locations = new List<string>();
			try
			{
				locations.AddRange(mpnCardLocator.GetCardLocationsRegex(rootFolder, pattern, "card", targetFilePattern));
			}
			catch (Exception e)
			{
				_logger.Error("Error attempting to process folder: " + rootFolder, e);
			}

			return locations;
		}
	}
}
