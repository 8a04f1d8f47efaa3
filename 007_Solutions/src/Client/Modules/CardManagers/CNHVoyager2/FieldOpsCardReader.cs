/*
 * Reads card folders that hold .vy1 files and turns each task on a card into a card file entry,
 * keyed by the task's SUID. The entries feed three jobs: a text summary, archiving into archive
 * sets, and conversion into field operations with their regions. FilesCore builds the file list
 * once, through GetFileList, IterateTasks and AddFile, and caches it in _files, so every later use
 * sees the same entries. Archiving copies each card's .vy1 files, shared files and the matching
 * .fmd folder. If only some of a card's files are selected, those tasks are first exported as a
 * new temporary card. SplitData spreads the .fmd folders over numbered output folders by size.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using CNHVoyager2;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
	public abstract class FieldOpsCardReader : mpnFieldOpsCardReader
	{
		// Properties
		protected override mpnCardFiles FilesCore
		{
			get
			{
				// The list is built only once, on the first read after HasData is true, and is
				// never refreshed afterwards. Without data the getter returns null, and it is
				// tried again on the next read.
				if ((this._files == null) && base.HasData)
				{
					this._files = this.GetFileList(base.BaseFolder, false);
				}
				return this._files;
			}
		}

		public override bool CanSplitData
		{
			get
			{
				return true;
			}
		}

		protected internal abstract mpnCardFile CreateCardFile(string key, DirectoryInfo directoryInfo, ICNHV2Card card, ICNHV2Farm farm, ICNHV2Field field, ICNHV2Task task);

		// Static fields
		private static readonly ILog _logger = LogManager.GetLogger(string.Concat("CNHVoyager2.", MethodBase.GetCurrentMethod().DeclaringType.Name));

		// Fields
		private mpnCardFiles _files;

		internal const string StartTimePropertyName = "StartTime";
		internal const string AcresPropertyName = "Acres";
		internal const string LogNamePropertyName = "LogName";
		internal const string CardIDPropertyName = "CardID";

		// Methods
		protected FieldOpsCardReader(Guid key, string baseFolder, BaseCardManager manager, mpnCardOptions options)
			: base(key, baseFolder, manager, options)
		{
			// The 10 MB default is the limit SplitData uses when the caller passes no
			// splitSizeInMB.
			base.SplitDefinition = new mpnCardReader.SplitParameters
			{
				DataSizeMB = 10
			};
		}

		/// <summary>
		/// Sorting the .vy1 paths before taking their folders keeps card locations in a fixed
		/// order. SplitData relies on that order when it numbers the split folders and prefixes the
		/// destinations.
		/// </summary>
		protected override IEnumerable<string> GetCardLocations(string baseFolder)
		{
			// This fixes MSFO-4910 / MSFO-5540 to preserve directory order
			return Directory.GetFiles(baseFolder, "*.vy1", SearchOption.AllDirectories).OrderBy(p => p).Select(p => Path.GetDirectoryName(p));
		}

		public override List<string> SplitData(string sourceDataLocation, string outputDirectory, double? splitSizeInMB = null, int? splitFilesCount = null)
		{
			_logger.Debug($"SplitData: sourceDataLocation={sourceDataLocation}, splitSizeInMB={splitSizeInMB}");
			// sizeCount is the running byte total of the split folder now being filled. It is
			// reset to the current .fmd folder's size whenever a new split folder starts.
			long sizeCount = 0L;
			string splitDirectory = null;
			int splitDirCount = 0;
			List<string> list = new List<string>();

			// This fixes MSFO-4910 / MSFO-5540 to preserve directory order
			var cardLocations = GetCardLocations(sourceDataLocation).ToList();
			_logger.Debug($"SplitData: {cardLocations.Count} cardLocations found");
			foreach (var cardLocation in cardLocations)
			{
				_logger.Debug($"SplitData: cardLocation = {cardLocation}");
				var folder = Path.Combine(cardLocation, "shared");
				var srcFolder = new DirectoryInfo(cardLocation);
				// Only top-level folders under "shared" whose extension is .fmd count, sorted by
				// path. Each one is copied with its card's .vy1 and shared files.
				var files = Directory.GetDirectories(folder, "*.*", SearchOption.TopDirectoryOnly).Where(dir => string.Equals(".fmd", Path.GetExtension(dir), StringComparison.InvariantCultureIgnoreCase)).OrderBy(dir => dir).ToList();
				
				foreach (string dirName in files)
				{
					string dirKey = Path.GetFileNameWithoutExtension(dirName);
					sizeCount += dirName.GetDirectorySize(SearchOption.AllDirectories);
					// A new numbered folder starts on the first .fmd folder or when the total
					// passes the limit in bytes. Example with a 10 MB limit and folders of 4, 4
					// and 4 MB: the first goes to "0" (total 4), the second stays in "0" (total
					// 8), and the third pushes the total to 12 MB, so it starts "1" with the total
					// reset to 4.
					if (splitDirectory is null || sizeCount > (splitSizeInMB ?? this.SplitDefinition.DataSizeMB) * 1024 * 1024)
					{
						splitDirectory = Path.Combine(outputDirectory, (splitDirCount++).ToString());
						sizeCount = dirName.GetDirectorySize(SearchOption.AllDirectories);
						Directory.CreateDirectory(splitDirectory);
						list.Add(splitDirectory);
					}
					// The destination is prefixed with the card's index in the sorted location
					// list, e.g. "0_CardA", so folders from different cards with the same name
					// stay apart within one split folder.
					CopyFilesForArchive(dirKey, dirName, srcFolder, Path.Combine(splitDirectory, $"{cardLocations.IndexOf(cardLocation)}_{srcFolder.Name}"));
				}
			}
			return list;
		}

		public override string GetSummary()
		{
			StringBuilder builder = new StringBuilder();
			try
			{
				builder.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));
				// Only card IDs that have at least one selected file are summarized. The per-card
				// figures below, however, use all of that card's files, selected or not.
				IEnumerable<string> cards = Files.Where(c => c.Selected).Select(c => c.CardID).Distinct();
				builder.Append(mpnCardSummaryFormatter.FormatCardCount(cards.Count()));
				foreach (string card in cards)
				{
					builder.Append(mpnCardSummaryFormatter.FormatCardLocation(card));
					IEnumerable<LogCardFile> files = Files.Where(c => c.CardID == card).Cast<LogCardFile>();
					int num = files.Count(c => c.Selected);
					DateTime start;
					DateTime end;
					start = files.Min(c => c.StartTime);
					end = files.Max(c => c.StartTime);
					IEnumerable<DateTime> dates = files.OrderBy(c => c.StartTime).Select(c => c.StartTime).Distinct();
					IEnumerable<string> growers = files.Where(c => c.Grower != null).Select(c => c.Grower).Distinct();
					// Only seasons that parse as a positive integer count as crop years. Empty or
					// non-numeric seasons are left out of the year list.
					IEnumerable<int> years = files.Where(c => c.Season.TryParse<int>() != null && (c.Season.TryParse<int>() ?? 0) > 0).Select(c =>
					{
                        return (int)c.Season.TryParse<int>();
					}).Distinct();
					builder.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
					builder.Append(mpnCardSummaryFormatter.FormatCropYears(years));
					builder.Append(mpnCardSummaryFormatter.FormatFileTimeline(files.Count(), start, end));
					builder.Append(mpnCardSummaryFormatter.FormatLine($"{num} of {files.Count()} files selected"));
					builder.Append(mpnCardSummaryFormatter.FormatDates(dates));
				}
				builder.Append(mpnCardSummaryFormatter.FormatTrademark());
			}
			catch
			{

			}
			// Any exception thrown while building is swallowed, so the caller may get a partial
			// summary with no trademark line.
			return builder.ToString();
		}

		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
		{
			mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
			mpnArchiveResult result = new mpnArchiveResult(archive);
			cb.ShowProgress(0.0, (double)base.Files.Count<mpnCardFile>(), "Copying CN1 folders");
			try
			{
				// Archiving runs per card ID. The card's archive sets go into the result only
				// after that card is done, or once an exception ends the loop early.
				foreach (string card in base.Files.Select<mpnCardFile, string>((mpnCardFile c) => c.CardID).Distinct<string>())
				{
					IEnumerable<mpnCardFile> files =
						from c in base.Files
						where c.CardID == card
						select c;
					mpnArchiveSetList cardArchiveSetList = new mpnArchiveSetList();
					// If every file of a card is selected, its original folders are archived as
					// they are. Otherwise only the selected tasks are exported as a new card and
					// archived from there.
					if (files.All<mpnCardFile>((mpnCardFile f) => f.Selected))
					{
						try
						{
							foreach (LogCardFile file in files)
							{
								if (!cb.Increment())
								{
									// A false from Increment means the user cancelled. It ends
									// this card's loop, but the outer loop still goes on to the
									// next card.
									break;
								}
								this.ArchiveCardFile(file, archive, cardArchiveSetList, onlyNewData, comment, cropYear, disableSplitting);
							}
						}
						finally
						{
							cb.EndProgress();
						}
					}
					else
					{
						string cnhExportDirectory = mpnTempPath.CreateTorraNorTempFolder("CNH Archive");
						try
						{
							this.ArchivePartialCard(cb, archive, cardArchiveSetList, files, cnhExportDirectory, onlyNewData, comment, cropYear, disableSplitting);
						}
						finally
						{
							cb.EndProgress();
							// The temporary export folder is deleted even when archiving throws,
							// after progress has been ended.
							Directory.Delete(cnhExportDirectory, true);
						}
					}
					foreach (ArchiveDataSet.ArchiveSetRow archiveSet in cardArchiveSetList)
					{
						result.ArchiveSets.Add(archiveSet);
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so the result holds whatever archive sets
				// were collected before the failure.
				_logger.Error("Error in CNH V2 Card Reader: ", ex);
			}
			return result;
		}

		private void ArchivePartialCard(mpnCallbackForwarder cb, ArchiveDataSet archive, mpnArchiveSetList cardArchiveSetList, IEnumerable<mpnCardFile> files, string cnhExportDirectory, bool onlyNewData, string comment, int? cropYear, bool disableSplitting)
		{
			// The export goes into a uniquely named .cn1 folder inside the temporary directory.
			// GetFileList then reads it back as a card like any other.
			string exportPath = Path.Combine(cnhExportDirectory, V2_SUID.GenerateSUID() + ".cn1");
			FieldOpsCardReader.ExportPartialCard(cb, files, exportPath);
			foreach (LogCardFile file in this.GetFileList(cnhExportDirectory, false))
			{
				if (!cb.Increment())
				{
					return;
				}
				this.ArchiveCardFile(file, archive, cardArchiveSetList, onlyNewData, comment, cropYear, disableSplitting);
			}
		}

		private static void ExportPartialCard(mpnCallbackForwarder cb, IEnumerable<mpnCardFile> files, string exportPath)
		{
			Directory.CreateDirectory(exportPath);
			// Farms, fields and growers are kept in dictionaries by SUID, so an entity shared by
			// several selected tasks is written once. Products are not de-duplicated.
			Dictionary<string, ICNHV2Farm> farms = new Dictionary<string, ICNHV2Farm>();
			Dictionary<string, ICNHV2Field> fields = new Dictionary<string, ICNHV2Field>();
			Dictionary<string, ICNHV2Grower> cnhGrowers = new Dictionary<string, ICNHV2Grower>();
			Dictionary<string, ICNHV2Task> tasks = new Dictionary<string, ICNHV2Task>();
			List<ICNHV2Product> products = new List<ICNHV2Product>();
			foreach (LogCardFile file in files.Where(f => f.Selected))
			{
				if (!cb.Increment())
				{
					break;
				}
				tasks.Add(file.CNHTask.SUID, file.CNHTask);
				if ((file.CNHGrower is not null) && !cnhGrowers.ContainsKey(file.CNHGrower.SUID))
				{
					cnhGrowers.Add(file.CNHGrower.SUID, file.CNHGrower);
				}
				if ((file.CNHFarm is not null) && !farms.ContainsKey(file.CNHFarm.SUID))
				{
					farms.Add(file.CNHFarm.SUID, file.CNHFarm);
				}
				if ((file.CNHField is not null) && !fields.ContainsKey(file.CNHField.SUID))
				{
					fields.Add(file.CNHField.SUID, file.CNHField);
				}
				if (!tasks.ContainsKey(file.CNHTask.SUID))
				{
					tasks.Add(file.CNHTask.SUID, file.CNHTask);
				}
				foreach (ICNHV2Product product in file.Card.ProductCollection)
				{
					products.Add(product);
				}
			}
			// The export card is created through the licensed class factory, opened on the new
			// folder, filled, and then written in one step by WriteCard.
			ICNHV2ExportCard exportCard;
			CNHV2ClassFactory.CreateInstanceLic(Globals.LicenseKey, out exportCard);
			exportCard.OpenCard(exportPath);
			foreach (ICNHV2Farm farm in farms.Values)
			{
				exportCard.AddFarm(farm);
			}
			foreach (ICNHV2Field field in fields.Values)
			{
				exportCard.AddField(field);
			}
			foreach (ICNHV2Task task in tasks.Values)
			{
				exportCard.AddTask(task);
			}
			foreach (ICNHV2Product product2 in products)
			{
				exportCard.AddProduct(product2);
			}
			exportCard.WriteCard();
		}

		private void ArchiveCardFile(LogCardFile file, ArchiveDataSet archive, mpnArchiveSetList cardArchiveSetList, bool onlyNewData, string comment, int? cropYear, bool disableSplitting)
		{
			// The farm SUID is used as the archive key when the file has a farm. Otherwise the
			// card file's own key is used. The same key names the .cn1 destination and the .fmd
			// source folder.
			string fileKey = file.CNHFarm?.SUID ?? file.Key;
			_logger.Debug("fileKey = " + fileKey);
			// With onlyNewData set, a key the archive already holds for this card manager is
			// skipped completely.
			if (onlyNewData && archive.HasFile(base.CardManager.Key, fileKey))
			{
				return;
			}
			ArchiveDataSet.ArchiveSetRow archiveSet = cardArchiveSetList.FindLastByTaskNameAndSeason(file.Task, file.Season);
			// Files are grouped into the last set with the same task name and season. A new set is
			// started when there is none, or when splitting is allowed and ShouldSplitArchive says
			// the current set is full.
			if (archiveSet is null || !disableSplitting && base.ShouldSplitArchive(archiveSet))
			{
				archiveSet = base.CreateArchiveSet(archive, file, cropYear, file.Task, comment);
				cardArchiveSetList.Add(archiveSet);
			}
			// Every set of this card is checked, not just the chosen one, so a key shared by
			// several files, such as one farm SUID, is archived only once.
			if (cardArchiveSetList.Any<ArchiveDataSet.ArchiveSetRow>((ArchiveDataSet.ArchiveSetRow set) => set.ContainsFile(set.ArchiveSetKey, fileKey)))
			{
				_logger.Warn("Skipping file already added to archiveSet: fileKey = '" + fileKey + "'");
				return;
			}
			string rawFolder = Path.Combine(archiveSet.RawFolder, "");
			Directory.CreateDirectory(rawFolder);
			string dstFolder = Path.Combine(rawFolder, fileKey + ".cn1");
			string srcFrmDirectory = Path.Combine(file.Folder.FullName, "shared", fileKey + ".fmd");
			FieldOpsCardReader.CopyFilesForArchive(fileKey, srcFrmDirectory, file.Folder, dstFolder);
			_logger.Debug(string.Format("Adding file to archiveSet {0}: fileKey = '{1}'", archiveSet.ArchiveSetKey, fileKey));
			long byteSize = dstFolder.GetDirectorySize(SearchOption.AllDirectories);
			// The size is recorded in whole kilobytes by integer division. For example, 5000 bytes
			// is stored as 4.
			archiveSet.AddFile(fileKey, (int)(byteSize / 1024L));
		}

		private static void CopyFilesForArchive(string fileKey, string srcFrmDirectory, DirectoryInfo srcFolder, string dstFolder)
		{
			// Existing files in the destination are overwritten. The .fmd folder is created even
			// when the source has none, so the layout is always the same.
			Directory.CreateDirectory(dstFolder);      
			foreach (FileInfo file in srcFolder.GetFiles("*.vy1", SearchOption.TopDirectoryOnly))
			{
				file.CopyTo(Path.Combine(dstFolder, file.Name), true);
			}
			DirectoryInfo sharedFolder = new DirectoryInfo(Path.Combine(srcFolder.FullName, "shared"));
			string dirFrmShare = Path.Combine(dstFolder, "shared");
			Directory.CreateDirectory(dirFrmShare);
			foreach (FileInfo file2 in sharedFolder.GetFiles("*.*", SearchOption.TopDirectoryOnly))
			{
				file2.CopyTo(Path.Combine(dirFrmShare, file2.Name), true);
			}
			string dstFrmDirectory = Path.Combine(dirFrmShare, fileKey + ".fmd");
			Directory.CreateDirectory(dstFrmDirectory);
			if (Directory.Exists(srcFrmDirectory))
				TorraNor.Utilities.IO.mpnDirectory.CopyDirectory(srcFrmDirectory, dstFrmDirectory, true, true);
		}

		protected virtual mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
		{
			
			mpnCardFiles files = new mpnCardFiles();
            // These property definitions set the columns each card file carries. The numbers
            // passed with them are kept as given.
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.GrowerPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FarmPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FieldPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.CropPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(StartTimePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AcresPropertyName, typeof(string), 7, 0);
			files.PropertyDefinitions.AddPropertyDefinition(LogNamePropertyName, typeof(string), 25, 0);
			files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), 25, 0);
			try
			{

				if (Directory.Exists(rootFolder))
				{
					// Each .vy1 file's parent folder is opened as one card. A folder holding
					// several .vy1 files is opened once for each, and AddFile then skips the
					// repeated task keys.
					foreach (string item in mpnCardReader.EnumerateValidFiles(rootFolder, "*.vy1", SearchOption.AllDirectories))
					{
						DirectoryInfo parent = new DirectoryInfo(item).Parent;
						string cardID = parent.Name;      // "vy1" folder's parent folder name is folder name in .FieldOpsData folder.
						ICNHV2Card card;
						CNHV2ClassFactory.CreateInstanceLic(Globals.LicenseKey, out card);
						card.OpenCard(parent.FullName);
						foreach ((ICNHV2Farm farm, ICNHV2Field field, ICNHV2Task task) in FieldOpsCardReader.IterateTasks(card))
						{
							this.AddFile(task, parent, card, farm, field, files, cardID);
							// breakOnAny only leaves the current card's task loop. Later .vy1
							// files are still enumerated.
							if (breakOnAny && files.Any())
							{
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A failure stops enumeration, but the files gathered so far are still logged and
				// returned.
				_logger.Error("Error in CNH Voyager 2 Card:  GetFilesCore()", ex);
			}
			_logger.Info($"Detected {files.Count} files in {rootFolder}");
			foreach (mpnCardFile file in files)
			{
				_logger.Debug($"Key={file.Key}, Name={file.Name}, Selected={file.Selected}, Task={file.Task}, Season={file.Season}, FullPath={file.FullPath}");
			}
			return files;
		}

		private static IEnumerable<(ICNHV2Farm farm, ICNHV2Field field, ICNHV2Task task)> IterateTasks(ICNHV2Card card)
		{
			// When a card has farms, only tasks nested under farm and field are yielded.
			// Card-level tasks are yielded, with null farm and field, only when there are no
			// farms.
			if (card.FarmCollection.Count > 0)
			{
				foreach (ICNHV2Farm farm in (IEnumerable)card.FarmCollection)
				{
					foreach (ICNHV2Field field in (IEnumerable)farm.FieldCollection)
					{
						foreach (ICNHV2Task task in (IEnumerable)field.TaskCollection)
						{
							yield return (farm, field, task);
						}
					}
				}
			}
			else
			{
				foreach (ICNHV2Task task in (IEnumerable)card.TaskCollection)
				{
					yield return (null, null, task);
				}
			}
		}

		private void AddFile(ICNHV2Task task, DirectoryInfo directoryInfo, ICNHV2Card card, ICNHV2Farm farm, ICNHV2Field field, mpnCardFiles files, string cardID)
		{
			// The task SUID is the file key. A second task with the same SUID is logged and
			// dropped, so the first one found wins.
			string key = task.SUID;
			mpnCardFile existingFile;
			if (files.TryGetValue(key, out existingFile))
			{
				FieldOpsCardReader._logger.Warn($"Cannot add card file '{directoryInfo}': Key '{key}' already exists in card file '{(existingFile.FullPath)}'");
			}
			else
			{
				mpnCardFile newFile;
				try
				{
					newFile = CreateCardFile(key, directoryInfo, card, farm, field, task);
				}
				catch (Exception ex)
				{
					FieldOpsCardReader._logger.Error($"Caught exception creating card file for {cardID}, task.SUID = {task.SUID}", ex);
					// A subclass failure in CreateCardFile is logged and that task is skipped, so
					// one bad task does not stop the scan.
					newFile = null;
				}
				if (newFile is not null)
				{
					newFile.CardID = cardID;
					newFile.Properties.Set(CardIDPropertyName, newFile.CardID);
					files.Add(newFile);
				}
				// This warning is checked separately from the add. An unsupported operation is
				// still logged even when its file was added.
				if (!LogCardFile.IsHarvest(task) && !LogCardFile.IsApplication(task) && !LogCardFile.IsEmpty(task))
				{
					_logger.Warn("Card Reader encountered unsupported operation '" + task.OperationName + "'.  Data skipped.", mpnLogMsgType.bizRule);
				}
			}
		}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			return this.ProcessOneFileType(callback);
		}

		/// <summary>
		/// This is an iterator, so none of the work below runs until the caller enumerates the
		/// result.
		/// </summary>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
		{
			mpnFieldOps fieldOps = new mpnFieldOps();
			int processedFileCount = 0;
			if (cb is null)
			{
				cb = new mpnCallbackForwarder(null);
			}
			mpnCardRegions cardRegions = null;
			Dictionary<mpnFieldOpRow, mpnCardRegions> regionsByOp = new Dictionary<mpnFieldOpRow, mpnCardRegions>();
			mpnCardProducts cardProducts = new mpnCardProducts();
			bool keepProcessing = true;
			Dictionary<mpnCardFile, IEnumerable<mpnFieldOpsCardFileReadError>> fileReadErrorLists = new Dictionary<mpnCardFile, IEnumerable<mpnFieldOpsCardFileReadError>>();
			_logger.Debug($"ProcessOneFileType: {Files.Count} files");
			foreach (LogCardFile cardFile in Files)
			{
				_logger.Debug($"ProcessOneFileType: file {processedFileCount} Key = {cardFile.Key}, task operation type = {cardFile.CNHTask.OperationType}");
				processedFileCount++;
				if (!cb.Increment())
				{
					break;
				}
				if (!keepProcessing)
				{
					break;
				}
				List<mpnFieldOpsCardFileReadError> readErrors = new List<mpnFieldOpsCardFileReadError>();
				// A file is read when GetShouldProcessFile accepts it. A file with zero acres is
				// also read when its key is listed in CardOptions.SelectedFiles.
				if (GetShouldProcessFile(cardFile) || ((cardFile.Acres == 0) && this.CardOptions is not null && this.CardOptions.SelectedFiles is not null && this.CardOptions.SelectedFiles.Contains(cardFile.Key)))
				{
					try
					{
						mpnFieldOpRow fieldOp = null;
						mpnFieldOpTask fopTask = null;
						// The checks run in this order and the first match wins. Planting maps to
						// CropCare with task Other, and anything unmatched maps to category None
						// with task Unknown.
						if (LogCardFile.IsGrainHarvest(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.Harvest, mpnTask.GrainHarvest);
						}
						else if (LogCardFile.IsForageHarvest(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.Harvest, mpnTask.ForageHarvest);
						}
						else if (LogCardFile.IsCottonHarvest(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.Harvest, mpnTask.CottonHarvest);
						}
						else if (LogCardFile.IsPlanting(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.CropCare, mpnTask.Other);
						}
						else if (LogCardFile.IsFertilizing(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.CropCare, mpnTask.Fertilizing);
						}
						else if (LogCardFile.IsSpraying(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.CropCare, mpnTask.Spraying);
						}
						else if (LogCardFile.IsTillage(cardFile.CNHTask))
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.CropCare, mpnTask.Tillage);
						}
						else
						{
							fopTask = new mpnFieldOpTask(mpnFCD.Outcome, mpnTaskState.Loaded, mpnTaskCategory.None, mpnTask.Unknown);
						}
						// Files whose tasks compare equal share one field operation and one region
						// set. The first such file supplies the operation's name and source name.
						fieldOp = fieldOps.FirstOrDefault(item => item.FieldOpTask.Equals(fopTask));
						if (fieldOp is null)
						{
							fieldOp = new mpnFieldOpRow(Guid.NewGuid(), cardFile.Task, fopTask)
							{
								Name = cardFile.Task,
								SrcName = cardFile.CNHTask.OperationName
							};
							fieldOps.Add(fieldOp);
							regionsByOp[fieldOp] = new mpnCardRegions(fieldOp);
						}
						cardRegions = regionsByOp[fieldOp];
						// The reader's type picks how the file is read: harvest readers read
						// harvest data, and every other reader casts to AppliedCardFile and also
						// collects products.
						if (this is HarvestCardReader) { keepProcessing = (cardFile as HarvestCardFile).ReadAsHarvest(cb, fieldOp, cardRegions); }
						else { keepProcessing = (cardFile as AppliedCardFile).ReadAsApplied(cb, fieldOp, cardRegions, cardProducts); }
					}
					catch (Exception ex)
					{
						_logger.Error(ex.Message);
						// A failing file records its exception and the loop goes on. Every file,
						// read or not, gets an error list entry, possibly empty.
						readErrors.Add(new mpnFieldOpsCardFileReadError(ex, null));
					}
				}
				else
				{
					_logger.Debug("ProcessOneFileType: did not process");
				}
				fileReadErrorLists.Add(cardFile, readErrors);
			}
			if (fieldOps is not null)
			{
				// Region post-processing and harvest cleanup run over all operations before sparse
				// regions are removed from each region set.
				PostProcessOpRegions(fieldOps);
				mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
        	}
			foreach (mpnCardRegions regions in regionsByOp.Values)
			{
				regions.DeleteSparseRegions();
			}
			if (fieldOps?.GetAllOpRegions()?.Count() > 0 || fileReadErrorLists.Values.Any(e => e.Any()))
			{
				yield return new mpnFieldOpsCardFileReadResult(this, fieldOps, fileReadErrorLists);
			}
			// This line runs only when the caller advances past the yielded result, or right away
			// when nothing was yielded.
			cb.EndProgress();
			yield break;
		}
	}
}
