/*
 * Reads AgLeader .yld harvest files and mobile-device-sync folders through COM FODM objects, lists
 * them as card files with details from a nearby X2HConfig.XML, archives selected ones and turns
 * each into a harvest field op. The constructor and FilesCore use .yld scanning when any .yld file
 * exists and otherwise the sync path, and GetFileList drops files the device labels Planting or
 * Spraying. ProcessOneFileType reads each selected file alone, exports it to a temp file only when
 * it shows enough area, yield and distance, then imports it and runs the harvest cleaner.
 * ExtractBoundaries and ProcessOneFileType share the lazily created _fodd and _device.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;
using TorraNor.FieldOps.ProcessingGroups;
using TorraNor.Utilities;
using TorraNor.Utilities.Extensions;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using TorraNor.XMLComparison;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using static TorraNor.FieldOps.Editors.mpnSlaveSensorDetector;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
	public class YLDHarvestCardReader : mpnFieldOpsCardReader
	{
		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly Guid _key = new Guid("486cc642-04a5-48ea-8ff1-702d25863fbb");
		private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
		private readonly string _foddProgID = "alFOD2.alAppDriver";
		internal const string SizePropertyName = "Size";
		internal const string SerialPropertyName = "SerialNumber";
		internal const string VersionPropertyName = "Version";
		internal const string RecordsPropertyName = "Records";
		internal const string TypePropertyName = "Type";
		internal const string InternalIDPropertyName = "InternalID";
		internal const string CardIDPropertyName = "CardID";
		/// <summary>
		/// Shared COM device, created on first need by GetFileList, ExtractBoundaries or
		/// ProcessOneFileType and set to null at the end of ProcessOneFileType.
		/// </summary>
		private IfoDevice _device;
		private IfoFODD _fodd;
		private mpnCardFiles _files;

		public override string TypeOfFieldOps => "Harvest";

		public YLDHarvestCardReader(string baseFolder, mpnCardManager manager, TorraNor.LandeFen.CardManager.mpnCardOptions options)
			: base(_key, baseFolder, manager, options)
		{

			// .yld scanning takes priority: sync folders are used only when no .yld file exists
			// anywhere under the folder.
			bool hasYldFiles = EnumerateValidFiles(baseFolder, "*.yld", SearchOption.AllDirectories).Any();
			bool hasMDSFiles = EnumerateMobileDeviceSyncFolders(baseFolder).Any();
			if (hasYldFiles)
			{
				HasData = GetFileList(BaseFolder, true).Any();
			}
			else if (hasMDSFiles)
			{
				HasData = GetMobileDeviceSyncFile(baseFolder, true).Any();
			}
		}

		/// <summary>
		/// Gets the files.
		/// </summary>
		protected override mpnCardFiles FilesCore
		{
			get
			{
				// The source is checked again against the disk on first access and the full list
				// (breakOnAny=false) is cached; if neither source is found now, _files stays null.
				if (_files == null && HasData)
				{
					bool hasYldFiles = EnumerateValidFiles(BaseFolder, "*.yld", SearchOption.AllDirectories).Any();
					bool hasMDSFiles = EnumerateMobileDeviceSyncFolders(BaseFolder).Any();
					if (hasYldFiles)
					{
						_files = GetFileList(BaseFolder, false);
					}
					else if (hasMDSFiles)
					{
						_files = GetMobileDeviceSyncFile(BaseFolder, false);
					}
				}
				return _files;
			}
		}

		/// <summary>
		/// Gets the file list.
		/// </summary>
		/// <param name="baseFolder">The base folder.</param>
		/// <param name="breakOnAny">if set to <c>true</c> [break on any].</param>
		private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
		{
			mpnCardFiles files = new mpnCardFiles();
			files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Classification);
			files.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Classification);
			files.PropertyDefinitions.AddPropertyDefinition(RecordsPropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Classification);
			files.PropertyDefinitions.AddPropertyDefinition(TypePropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Miscellaneous);
			files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Miscellaneous);
			files.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Miscellaneous);
			files.PropertyDefinitions.AddPropertyDefinition(InternalIDPropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Miscellaneous);
			files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Miscellaneous);
			files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), TorraNor.FieldOps.Enumerations.mpnPropertyWindowDisplayOrder.Miscellaneous);

			// Any exception, including a failed COM load, is logged and the files gathered so far
			// are returned.
			try
			{
				if (!Directory.Exists(baseFolder)) return files;

				var cardLocations = GetCardLocations(baseFolder);

				foreach (string fileName in cardLocations)
				{
					if (_fodd == null)
					{
						_fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
						if (_fodd == null)
						{
							throw new System.ApplicationException("Unable to load AgLeader FODD");
						}
					}
					if (_device == null)
					{
						_device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
					}
					if (_device == null)
					{
						throw new System.ApplicationException("Unable to load FODM Device");
					}
					_device.LoadDriver(_fodd);
					_device.Folder = fileName;

					foreach (IfoFile file in _device.Files)
					{
						var fi = new FileInfo(file.FullPath);
						// xmlPath starts empty, so File.Exists below is false when the folder has
						// no X2HConfig.XML.
						var xmlPath = string.Empty;
						var m = string.Empty;
						YLDHarvestCardFile mapFile = new YLDHarvestCardFile(file.Key, fi, this);

						mapFile.Season = "0";  // use same strategy as YMC yield cards

						// important to overwrite any conflicting keys, which is why we're not using exceptions
						foreach (IfoProperty prop in file.Properties)
						{
							if (files.PropertyDefinitions.Contains(prop.Key))
							{
								mapFile.Properties[prop.Key] = prop.Value;
							}
						}

						var dir = System.IO.Path.GetDirectoryName(file.FullPath);
						// Only the file's own directory is searched, and the first match is used.
						var xmlFileNames = System.IO.Directory.GetFiles(dir, "X2HConfig.XML", System.IO.SearchOption.TopDirectoryOnly);
						if(xmlFileNames.Length != 0)
						{
							xmlPath = xmlFileNames[0];
						}

						if (System.IO.File.Exists(xmlPath))
						{
							var xmlReader = PullXML(xmlPath);
							// m3DateInfo starts at the current time, so a TIME node met before any
							// DATE node joins today's date with that time, and the check below
							// then clears it.
							var pass = 0;
							var m3DateInfo = DateTime.Now;

							using (xmlReader)
							{
								while (xmlReader.Read(out pass))
								{
									switch (xmlReader.CurrentNodeName)
									{
										// PRODUCT marks the card file's Type as Planting and
										// stores the element text as Load; the skip test below
										// reads the device's own Type, not this value.
										case "PRODUCT":
											mapFile.Properties["Type"] = "Planting";
											mapFile.Properties.Set("Load", xmlReader.ReadElementText);

											break;
										// DATE is parsed as day, abbreviated month name and
										// two-digit year in the current culture; on failure
										// m3DateInfo becomes DateTime.MinValue.
										case "DATE":
											DateTime.TryParseExact(xmlReader.CurrentNodeText, "d-MMM-yy", CultureInfo.CurrentCulture,
												DateTimeStyles.AllowWhiteSpaces, out m3DateInfo);
											break;
										// The node name is matched with its trailing colon exactly
										// as written.
										case "LOAD:":
											mapFile.Properties.Set("Units", xmlReader.ReadElementText);
											break;
										case "TIME":
											DateTime m3TimeInfo;
											DateTime.TryParseExact(xmlReader.CurrentNodeText, "h:mm tt", CultureInfo.CurrentCulture,
												DateTimeStyles.AllowWhiteSpaces, out m3TimeInfo);
											// TIME is parsed as hour, minutes and AM/PM and added
											// to the date from the last DATE node.
											mapFile.Date = m3DateInfo.Date.Add(m3TimeInfo.TimeOfDay);

											// Clears the date when it is later than one day before
											// now, or within a day of DateTime.MinValue as after a
											// failed DATE parse; the file then falls back to its
											// creation time below.
											if ((mapFile.Date.Value.AddDays(1) >= DateTime.Now) || (mapFile.Date.Value.AddDays(-1) <= DateTime.MinValue))
											{
												m = string.Format("XML file {0} has a date suspiciously far in the future ({1}). Ignoring.", xmlPath, mapFile.Date);
												_logger.Warn(m);
												mapFile.Date = null;
											}
											break;
										case "V":
											mapFile.Properties.Set("Application Rate", xmlReader.ReadElementText);
											break;
									}
								}
							}
						}

						// Files the device reports as Planting or Spraying are skipped before they
						// are added, so they also never end a breakOnAny scan.
						var am = file.Properties[TypePropertyName].Value;
						if (am.Equals("Planting", StringComparison.OrdinalIgnoreCase) || am.Equals("Spraying", StringComparison.OrdinalIgnoreCase))
						{
							continue;  // do not include application data on harvest cardmanager
						}

						// Falls back to creation time, so every listed file carries a Date, which
						// the casts in GetSummary depend on.
						if (mapFile.Date == null)
						{
							mapFile.Date = fi.CreationTime;
						}

						files.Add(mapFile);

						// With breakOnAny the method returns after the first file added, which is
						// all the constructor needs.
						if (breakOnAny) return files;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error in YLDHarvestCardReader.GetFileList()", mpnLogMsgType.General, ex);
			}
			return files;
		}

		/// <summary>
		/// Gets the summary.
		/// </summary>
		public override string GetSummary()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			try
			{
				sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));
				// A card is listed when any of its files is selected, but its figures cover all
				// its files; the cast assumes every file is a YLDHarvestCardFile.
				var locations = Files.Where(c => c.Selected == true).Select(c => c.CardID).Distinct();
				sb.Append(mpnCardSummaryFormatter.FormatCardCount(locations.Count()));
				foreach (var card in locations)
				{
					sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));
					var allData = Files.Where(c => c.CardID == card).Cast<YLDHarvestCardFile>();
					var selectedCount = allData.Where(c => c.Selected == true).Count();
					var dataDateMin = DateTime.Now;
					var dataDateMax = DateTime.Parse("1/1/1970");

					// Date is cast directly, and any exception in this block is swallowed by the
					// catch, which returns the text built so far.
					dataDateMin = allData.Min(c => (DateTime)c.Date);
					dataDateMax = allData.Max(c => (DateTime)c.Date);
					var dates = allData.OrderBy(c => c.Date).Select(c => (DateTime)c.Date).Distinct();
					var growerNames = new List<string>();
					// Keeps distinct positive integer seasons; files listed here carry "0", which
					// is dropped.
					var years = allData.Where(c => c.Season.TryParse<int>() != null && c.Season.TryParse<int>() > 0).Select(c => c.Season.TryParse<int>().Value).Distinct();

					sb.Append(mpnCardSummaryFormatter.FormatGrowers(growerNames));
					sb.Append(mpnCardSummaryFormatter.FormatCropYears(years));
					sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(allData.Count(), dataDateMin, dataDateMax));
					sb.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected", selectedCount, allData.Count())));
					sb.Append(mpnCardSummaryFormatter.FormatDates(dates));
				}
				sb.Append(mpnCardSummaryFormatter.FormatTrademark());
			}
			catch
			{
				// eat exceptions coming from this as we could be in the middle of mapping a card, the summary is for display
			}

			return sb.ToString();
		}

		/// <summary>
		/// Archives the specified callback.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="archive">The archive.</param>
		/// <param name="onlyNewData">if set to <c>true</c> [only new data].</param>
		/// <param name="comment">The comment.</param>
		/// <param name="cropYear">The crop year.</param>
		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
		{
			mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
			var result = new mpnArchiveResult(archive);

			// The progress total counts all files, while only selected files call Increment.
			cb.ShowProgress(0, Files.Count(), "Copying files");
			try
			{
				foreach (var card in Files.Select(c => c.CardID).Distinct())
				{

					var cardFiles = Files.Where(c => c.CardID == card);
					ArchiveDataSet.ArchiveSetRow archiveSetRow = null;
					mpnArchiveSetList archiveSets = new mpnArchiveSetList();

					// Selected files are not filtered by record count; each is copied unless
					// onlyNewData finds its name already archived under this card manager's key.
					foreach (YLDHarvestCardFile file in cardFiles.Where(f => f.Selected == true))
					{

						var season = file.Season;
						var taskName = "Harvest";
						// When Increment returns false only this card's loop stops, and the outer
						// loop goes on to the next card.
						if (!cb.Increment())
						{
							break;
						}

						try
						{
							string fileName = Path.GetFileName(file.FullPath);
							if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
							{
								// The task name is fixed, so files of one card with the same
								// season share one archive set.
								archiveSetRow = archiveSets.FindLastByTaskNameAndSeason(taskName, season);

								if (archiveSetRow == null)
								{
									archiveSetRow = CreateArchiveSet(archive, file, cropYear, taskName, comment);
									// If no set can be created the file is skipped, and the next
									// file tries to create one again.
									if (archiveSetRow == null) continue;

									archiveSets.Add(archiveSetRow);
								}

								string rawFolder = archiveSetRow.RawFolder;
								Directory.CreateDirectory(rawFolder);
								var destFile = Path.Combine(rawFolder, file.Name);
								File.Copy(file.FullPath, destFile, true);

								// The folder's X2HConfig.XML is copied beside each archived file,
								// overwriting the copy made for an earlier file from that folder;
								// copy errors are ignored.
								var xmlPath = string.Empty;
								var dir = System.IO.Path.GetDirectoryName(file.FullPath);
								var xmlFileNames = System.IO.Directory.GetFiles(dir, "X2HConfig.XML", System.IO.SearchOption.TopDirectoryOnly);
								if (xmlFileNames.Length != 0)
								{
									xmlPath = xmlFileNames[0];
								}
								try
								{
									if (System.IO.File.Exists(xmlPath))
									{
										string destfileXML = System.IO.Path.Combine(rawFolder, System.IO.Path.GetFileName(xmlPath));
										System.IO.File.Copy(xmlPath, destfileXML, true);
									}
								}
								catch
								{
									// many cards don't have config files..we don't want a failure for this scenario.
								}

								// Size is in whole KB, truncated: 1535 bytes gives 1.
								int fileSize = (int)(new FileInfo(file.FullPath).Length / 1024);

								archiveSetRow.AddFile(fileName, fileSize);
							};
						}
						catch (Exception ex)
						{
							_logger.Error("YLD archive: " + ex.Message);
							// A failing file is logged and, if a set has been used for this card,
							// recorded as a warning on the last one.
							if (archiveSetRow != null)
							{
								result.AddArchiveSetMessage(archive, archiveSetRow.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, string.Format("{0} could not be archived: {1}", file.Name, ex.Message));
							}
						}
					}
					result.ArchiveSets.AddRange(archiveSets);
				}
			}
			catch (Exception ex)
			{
				_logger.Error("YLD archive: ", ex);
			}
			finally
			{
				cb.EndProgress();
			}
			return result;
		}

		/// <summary>
		/// Extracts the boundaries.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="files">The files.</param>
		/// <param name="resultList">The result list.</param>
		public override void ExtractBoundaries(ImpnCallback callback, mpnCardFiles files, mpnBoundaryResultList resultList, bool getBoundaries, bool getMonitorBoundaries)
		{
			// Nothing is done unless at least one kind of boundary is requested.
			if ((!getBoundaries) && (!getMonitorBoundaries)) { return; }

			mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
			cb.ShowProgress(0, Files.Count(), "Creating Boundaries ...");

			if (_fodd == null)
			{
				_fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
			}
			if (_device == null)
			{
				_device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
			}

			// The driver is loaded and the device pointed at the base folder before
			// ProcessGroupResult runs, and the device is not released afterward.
			_device.LoadDriver(_fodd);
			_device.Folder = BaseFolder;

			try
			{
				// Failures are logged and resultList keeps whatever was added before the error.
				var fieldOps = ProcessGroupResult();

				var extractor = new mpnExtractBoundaries(mpnBoundaryProducer.CreateDefaultInstance());
				extractor.ExtractWhileProcessing(fieldOps, cb, getBoundaries, getMonitorBoundaries, resultList);
			}
			catch (Exception ex)
			{
				_logger.Error("Error Creating YLD Boundaries", ex);
			}
			finally
			{
				cb.EndProgress();
			}
		}

		/// <summary>
		/// Processes the specified callback.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			// Data counts as mobile-device-sync when a key ends in either sync data-file suffix,
			// and as ARC when any key ends in ".config".
			bool isMDS = Files.Any(f => f.Key.EndsWith(MobileDeviceSyncProcessor.DataFileByte)
		   		|| f.Key.EndsWith(MobileDeviceSyncProcessor.DataFileImperial));

			bool isARC = Files.Any(f => f.Key.EndsWith(".config"));

			// Pure sync data skips the wait message; otherwise the Wait message is shown at once,
			// since Process is not an iterator, before the lazy ProcessOneFileType starts.
			if (isMDS && !isARC)
			{
				return ProcessOneFileType(callback);
			}

			// reduces duplicate harvest card pings, try to get them to show up all at once
			mpnProgressMessage msg = new mpnProgressMessage { Caption = "", Message = "", Wait = true };
			callback.ShowProgress(msg);

			return ProcessOneFileType(callback);
		}

		/// <summary>
		/// Processes the one file type.
		/// </summary>
		/// <param name="cb">The cb.</param>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
		{
			// This method is an iterator, so the COM setup and every read below run only once
			// enumeration starts.
			if (_fodd == null)
			{
				_fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
			}
			if (_device == null)
			{
				_device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
			}
			if (cb == null)
			{
				cb = new mpnCallbackForwarder(null);
			}
			var filesKeep = new HashSet<string>();
			var filesExport = new Dictionary<string, string>();  // KEY: FileKey  Value: ExportFileName

			// enumerate through device files
			_device.LoadDriver(_fodd);
			_device.Folder = BaseFolder;
			// Each kept file is read right away in the inner loop, which is filtered to the
			// current key, so each file is read once, when it is reached.
			foreach (YLDHarvestCardFile file in Files)
			// the only way to capture files selected (even ones with short reads) is to iterate over Files
			{
				if (GetShouldProcessFile(file))
				{
					filesKeep.Add(file.Key);
				}

				foreach (var fileKeep in filesKeep.Where(k => k == file.Key))
				{
					decimal harvestedValue = 0;
					try
					{
						// Points the device at the file's own folder, since kept files can come
						// from different card folders.
						_device.Folder = Path.GetDirectoryName(Files[fileKeep].FullPath);
						// select only this file so the summary holds a single file
						foreach (IfoFile devFile in _device.Files)
						{
							// Every other device file in that folder is deselected, so ReadFiles
							// returns a summary for this one file.
							devFile.Selected = devFile.Key.Equals(fileKeep);
						}

						IfoSummary summary = _device.ReadFiles();

						// check for sums of areas too small, do not export
						foreach (IfoRegion region in summary.Regions)
						{
							// harvestedValue ends as the TotalYield of the last region whose first
							// total passes its unit's area threshold, and regions in other units
							// never set it. Example: regions of 5 acres with yield 200 and 0.005
							// acres with yield 1 give 200, since 0.005 is under 0.01.
							if ((((region.Total1Unit == UnitConstants.Constants.cts_Acre) && (region.Total1Value > .01))
								|| (((region.Total1Unit == UnitConstants.Constants.cts_Hectare)) && (region.Total1Value > .00408))
								|| (((region.Total1Unit == UnitConstants.Constants.cts_Square_Meter)) && (region.Total1Value > .01))))
							{
								harvestedValue = (decimal)region.TotalYield;
							}
						}

						// Distance is summed over all regions, whatever their area.
						double totaldistance = 0;
						foreach (IfoRegion region in summary.Regions)
						{
							totaldistance = totaldistance + region.TotalDistance;
						}

						// Export needs at least one region, yield above 0.001 and total distance
						// above 0.1; with the example above and distances 3 and 0.05, the sum 3.05
						// passes and the file is exported.
						if ((summary != null) && (summary.Regions.Count > 0) && (harvestedValue > (decimal).001) && (totaldistance > .1))
						{
							var tempFilename = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid().ToString() + ".tmp");
							summary.ExportFile(tempFilename, (FODM_SummaryContents)32767);
							filesExport.Add(fileKeep, tempFilename);
						}
						summary = null;
					}
					catch (Exception ex)
					{
						_logger.Error(ex.Message);
					}
				}
			}
			// Releases the device so a later call creates a fresh one; _fodd is kept.
			_device = null;

			// parse temp files and extract harvestfieldops from them
			foreach (var kvp in filesExport)
			{
				// Each exported file gets its own field-op collection with one Harvest field op,
				// and yields at most one result.
				mpnFieldOps fieldOps = new mpnFieldOps();
				mpnFieldOpRow fieldOp = null;
				var readerErrors = new List<mpnFieldOpsCardFileReadError>();
				try
				{
					if (fieldOp == null)
					{
						var opTaskType = mpnFieldOpTaskTypes.Harvest;
						fieldOp = new mpnFieldOpRow(Guid.NewGuid(), "Harvest", mpnFieldOpTask.Convert(opTaskType)) { Name = "Harvest", SrcName = "" };
						fieldOps.Add(fieldOp);
					}

					var tempFilename = kvp.Value;
					mpnFODMImporter importer = new mpnFODMImporter(fieldOp);
					importer.ImportFODMTablesFromFile(tempFilename);
					// The temp file is deleted once the import succeeds.
					File.Delete(tempFilename);
				}
				catch (Exception ex)
				{
					_logger.Error(string.Format("Error reading YLD data (file {0}): {1}", kvp.Key, ex.Message), ex);
					readerErrors.Add(new mpnFieldOpsCardFileReadError(ex));
				}

				// fieldOp is set before the import, so post-processing runs even when the import
				// failed part way.
				if (fieldOp != null)
				{
					PostProcessOpRegions(fieldOp);
				}

				var fieldOpCleaner = new TorraNor.FieldOps.Editors.mpnHarvestFieldOpCleaner();
				// The cleaner runs only when CanClean approves this reader and these field ops;
				// otherwise the issue is logged and the field ops go on uncleaned.
				var fieldOpCleanerResult = fieldOpCleaner.CanClean(dataSource: this, fieldOps: fieldOps);
				if (fieldOpCleanerResult.IsSuccessful)
				{
					fieldOpCleaner.Clean(cb, fieldOps);
				}
				else
				{
					_logger.Error($"YLD Harvest Importer: Unable to run field op cleaner: {fieldOpCleanerResult.Issue}");
				}

				// A result is yielded only when regions remain or an error was recorded.
				if (fieldOps.GetAllOpRegions().Any() || readerErrors.Any())
				{
					var cardFile = Files[kvp.Key];
					yield return new mpnFieldOpsCardFileReadResult(this, cardFile, fieldOps, readerErrors);
				}
			}
		}

		/// <summary>
		/// Gets the card locations.
		/// </summary>
		/// <param name="rootFolder">The root folder.</param>
		protected override IEnumerable<string> GetCardLocations(string rootFolder)
		{
			// Collects distinct folders of .yld files and then distinct folders of .mds files;
			// each list is deduplicated on its own, so a folder holding both appears twice.
			List<string> locations = new List<string>();

			try
			{
				// YLD
				var files = EnumerateValidFiles(rootFolder, "*.yld", SearchOption.AllDirectories);
				locations.AddRange(files.Select(c => new FileInfo(c).Directory.FullName).Distinct());

				// MDS/MED
				var mdsFiles = EnumerateValidFiles(rootFolder, "*.mds", SearchOption.AllDirectories);
				locations.AddRange(mdsFiles.Select(c => new FileInfo(c).Directory.FullName).Distinct());
			}
			catch (Exception ex)
			{
				_logger.Error("Error attempting to process folder: " + rootFolder, ex);
			}

			return locations;
		}

	} // eo class YLDHarvestCardReader
}
