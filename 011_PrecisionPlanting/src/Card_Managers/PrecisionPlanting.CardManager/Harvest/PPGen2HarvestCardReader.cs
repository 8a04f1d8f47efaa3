/*
 * Lists the .dat files of a card folder through COM objects created by ProgID, wraps each listed
 * file as a HarvestCardFile carrying the device's properties, and then summarizes, archives and
 * hands those files on for processing. The constructor runs GetFileList in stop-at-first-file mode
 * only to set HasData. FilesCore later runs the full listing once and caches it, and GetSummary,
 * Archive and ProcessOneFileType all read that cached list through Files. The two COM objects are
 * created by the first listing that finds .dat files and are reused by later listings.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting {
	public class PPGen2HarvestCardReader : mpnFieldOpsCardReader {
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly Guid _key = new Guid("e28ce400-20c3-4f66-8712-cca0399c61ec");

		public override string TypeOfFieldOps {
			get {
				return "FarmID";
			}
		}

		/// <summary>
		/// These names serve twice: as the keys of the property definitions built in GetFileList,
		/// and as the filter that decides which device properties are copied onto a file, so a
		/// device property with any other key is dropped.
		/// </summary>
		internal const string FieldIDPropertyName = "Field ID";
		internal const string FarmPropertyName = "Farm";
		internal const string FieldPropertyName = "Field";
		internal const string SeasonPropertyName = "Season";
		internal const string CropPropertyName = "Crop";
		internal const string SizePropertyName = "Size";
		internal const string DatePropertyName = "Date";

		private string _foddProgID = "pp2020FOD.fodPrecisionPlantingReader";
		/// <summary>
		/// Both COM objects start null and are kept once created, so the constructor's probe and
		/// the later full listing share the same instances.
		/// </summary>
		private COM.FODM.IfoDevice _device;
		private COM.FODM.IfoFODD _fodd;
		/// <summary>
		/// Cached full listing; it stays null while HasData is false, and nothing in this class
		/// resets it once built.
		/// </summary>
		private mpnCardFiles _files;

		public PPGen2HarvestCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options) {
			// HasData is set only when Common.IsGen1_2 accepts the folder; otherwise it keeps what
			// the base constructor left. The probe passes breakOnAny true, so it stops at the
			// first listed file.
			if (Common.IsGen1_2(baseFolder, 3)) {
				HasData = GetFileList(BaseFolder, true).Any();
			}
		}

		protected override mpnCardFiles FilesCore {
			get {
				// Returns null when HasData is false; otherwise builds the complete list on first
				// access.
				if (_files is null && HasData) {
					_files = GetFileList(BaseFolder, false);
				}
				return _files;
			}
		}

		/// <summary>
		/// Property definitions are registered before any file is looked at, so even an empty or
		/// missing folder yields a list with all seven definitions. With breakOnAny true the method
		/// returns right after adding the first file.
		/// </summary>
		private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny) {
			mpnCardFiles ret = new mpnCardFiles();
			ret.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4);
			ret.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string), 25);
			ret.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string), 25);
			ret.PropertyDefinitions.AddPropertyDefinition(FieldIDPropertyName, typeof(string), 25);
			ret.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(string), 25);
			ret.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25);
			ret.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), 25);
			try {
				// The device is consulted only when at least one .dat file exists somewhere below
				// the folder; otherwise the list comes back with definitions but no files.
				if (Directory.Exists(baseFolder) && Directory.GetFiles(baseFolder, "*.dat", SearchOption.AllDirectories).Length > 0) {
					if (_fodd is null) {
						// An object that does not implement IfoFODD gives null here, and the
						// exception thrown lands in the catch below, so the caller gets an empty
						// list and a log entry.
						_fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as COM.FODM.IfoFODD;
						if (_fodd is null) {
							throw new ApplicationException("Unable to load Precision Planting FODD");
						}
						_fodd.Context = "Harvest";
					}
					if (_device is null) {
						_device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as COM.FODM.IfoDevice;
					}
					if (_device is null) {
						throw new ApplicationException("Unable to load FODM Device");
					}
					_device.LoadDriver(_fodd);
					_device.Folder = baseFolder;
					foreach (COM.FODM.IfoFile fodmFile in _device.Files) {
						FileInfo sysFile = new FileInfo(fodmFile.FullPath);
						// Season is always "0". Date uses the device's Date property when present
						// and accepted by DateTime.TryParse under the current culture, else the
						// file's last write time, so a Date of "n/a" falls back to LastWriteTime.
						// Task is empty when the device reports none.
						HarvestCardFile newFile = new HarvestCardFile(
							fodmFile.Key,
							sysFile) {
							Season = "0", //We don't know the season from this makeup.
							Date = (fodmFile.Properties[DatePropertyName] != null && DateTime.TryParse(fodmFile.Properties[DatePropertyName].Value, out DateTime parsedDate)) ? parsedDate : sysFile.LastWriteTime,
							Task = (fodmFile.Properties["Task"] != null) ? fodmFile.Properties["Task"].Value : string.Empty,
						};
						// Only keys among the seven definitions are copied, so Date is kept both
						// as the parsed DateTime above and as its raw string here.
						foreach (COM.FODM.IfoProperty prop in fodmFile.Properties) {
							if (ret.PropertyDefinitions.Contains(prop.Key)) {
								newFile.Properties[prop.Key] = prop.Value;
							}
						}
						ret.Add(newFile);
						if (breakOnAny) {
							return ret;
						}
					}
				}
			} catch (Exception e) {
				// Any failure, including one partway through the device's file list, is logged,
				// and the files added before it are still returned.
				logger.Error("Error in PP Gen 2 Card Manager:  Get files core", mpnLogMsgType.General, e);
			}
			return ret;
		}

		/// <summary>
		/// Builds an HTML fragment from Files. The range seeds minDate with now and maxDate with 1
		/// Jan 1970, so with no files it reads from today to 1970. If anything throws, including
		/// Files being null when HasData is false, the empty catch returns the text written so far.
		/// </summary>
		public override string GetSummary() {
			StringBuilder verbose = new StringBuilder();
			verbose.Append(string.Format("<p><font size='3' face='verdana' color='maroon'><b>{0} Summary</b></font></p>" +
				"<font size='2' face='verdana'>", Name));
			try {
				DateTime minDate = DateTime.Now;
				DateTime maxDate = DateTime.Parse("1/1/1970");
				List<int> seasons = new List<int>();
				int numSelected = 0;
				List<DateTime> dates = new List<DateTime>();
				List<string> addedFarms = new List<string>();
				foreach (HarvestCardFile fi in this.Files) {
					if (fi.Date < minDate) {
						minDate = fi.Date;
					}
					if (fi.Date > maxDate) {
						maxDate = fi.Date;
					}
					if (fi.Selected) {
						numSelected++;
						dates.Add(fi.Date);
					}
					// Only positive seasons are collected: a Season of "0", as GetFileList sets,
					// parses to 0 and is skipped, and an unparsable one also leaves 0. The
					// multi-year list needs two or more distinct positive seasons.
					if (fi.Season != null) {
						int seas;
						int.TryParse(fi.Season, out seas);
						if (seas > 0) {
							if (!seasons.Contains(seas)) {
								seasons.Add(seas);
							}
						}
					}
				}
				verbose.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count, minDate, maxDate));
				if (seasons.Count > 1) {
					verbose.Append(string.Format("<p>Multiple years of data were found on the card:"));
					verbose.Append("<ul>");
					foreach (int season in seasons) {
						verbose.Append(string.Format("<li>{0}</li>", season));
					}
					verbose.Append("</ul></p>");
				}
				verbose.Append(string.Format("<p>{0} of {1} files selected", numSelected, Files.Count));
				if (addedFarms.Count > 1) {
					verbose.Append(string.Format("<p>This card contains the data for the growers listed below:"));
					verbose.Append("<ul>");
					foreach (string farm in addedFarms) {
						verbose.Append(string.Format("<li>{0}</li>", farm));
					}
					verbose.Append("</ul></p>");
				}
				verbose.Append("<p>Individual file dates are listed below:");
				verbose.Append("<ul>");
				foreach (DateTime d in dates) {
					verbose.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", d));
				}
				verbose.Append("</ul>");

				verbose.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup> &copy 2014</font></i></p>");
			} catch { }
			return verbose.ToString();
		}

		/// <summary>
		/// Copies each selected file into an archive set for task "Harvest" and the file's season,
		/// reusing the last such set until it holds over 10240 KB or at least 20 files; a set
		/// already holding 20 files makes the next file start a new set. Cancelling through the
		/// progress callback stops the loop, and the sets made so far are still returned.
		/// </summary>
		public override LandeFen.CardManager.mpnArchiveResult Archive(ImpnCallback callback,  LandeFen.Data.ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear) {
			mpnCallbackForwarder progress = new mpnCallbackForwarder(callback);
			LandeFen.CardManager.mpnArchiveResult archiveResult =
				new LandeFen.CardManager.mpnArchiveResult(archive);
			progress.ShowProgress(0, Files.Count, "Copying files");
			foreach (LandeFen.CardManager.mpnCardFile file in Files) {
				if (file.Selected) {
					string season = file.Season;
					string taskName = "Harvest";
					if (!progress.Increment()) {
						break;
					}
					LandeFen.Data.ArchiveDataSet.ArchiveSetRow archiveSet = null;
					try {
						string copyFilename = Path.GetFileName(file.FullPath);
						// With onlyNewData, a file is skipped when the archive already holds its
						// bare file name under this manager's key; the folder part is not
						// compared.
						if (!onlyNewData || !archive.HasFile(CardManager.Key, copyFilename)) {
							bool createNewArchiveRecord = false;
							// The lookup searches only archiveResult.ArchiveSets, which this
							// method fills, so only sets made in this call are reused.
							archiveSet = archiveResult.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);
							if (archiveSet != null) {
								LandeFen.Data.ArchiveDataSet.DataFileRow[] dataFiles = archiveSet.GetDataFileRows();
								int numDataFiles = 0;
								if (dataFiles != null) {
									numDataFiles = dataFiles.Length;
								}
								if (!createNewArchiveRecord) {
									if (archiveSet.DataSize_kb > 10240) {
										createNewArchiveRecord = true;
									}
								}
								if (!createNewArchiveRecord) {
									if (numDataFiles >= 20) {
										createNewArchiveRecord = true;
									}
								}
							}

							if (archiveSet == null || createNewArchiveRecord) {
								archiveSet = archive.CreateArchiveSet(
								   CardManager.Key, null, CardManager.Name, CardManager.Version, "FieldOps");
								archiveSet.Comment = comment;
								archiveSet.Season = season;
								archiveSet.TaskName = taskName;
								archiveSet.WriteContent(
								   Key, GetSelectedFileKeys(), cropYear);
								archiveResult.ArchiveSets.Add(archiveSet);
							}

							// Strips BaseFolder to get the file's subfolder. For "E:\cards" and
							// "E:\cards\a\x.dat", Substring(9) gives "a\x.dat" and the directory
							// "a". A root such as "E:\" already ends with the separator, so only
							// its three characters are cut and "E:\a\x.dat" also gives "a".
							string relativePath = (BaseFolder.Length > 3) ?
								Path.GetDirectoryName(file.FullPath.Substring(BaseFolder.Length + 1)) :
								Path.GetDirectoryName(file.FullPath.Substring(BaseFolder.Length));
							string pathArchived = Path.Combine(archiveSet.RawFolder, relativePath);
							Directory.CreateDirectory(pathArchived);

							string filePathArchived = Path.Combine(pathArchived, file.Name);
							System.IO.File.Copy(file.FullPath, filePathArchived, true);
							// The source file's hash is appended to the recorded name, so files
							// named alike but with different contents become separate entries.
							string hash = new TorraNor.Utilities.IO.mpnMD5HashCalculator().GetMD5HashFromFile(file.FullPath);

							// Integer division truncates: a 1500-byte file counts as 1 KB and
							// anything under 1024 bytes as 0.
							int dataFileSize_kb = (int)(new FileInfo(file.FullPath).Length / 1024);
							archiveSet.AddFile(copyFilename + "_" + hash, dataFileSize_kb);
						}
					} catch (Exception e) {
						// A warning is attached to the archive set only when one was found or
						// created before the failure; otherwise the error is only logged.
						logger.Error("Precision Planting Harvest Archive: " + e.Message);
						if (archiveSet != null) {
							archiveResult.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", LandeFen.Data.ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {e.Message}", "");
						}
					}
				}
			}
			progress.EndProgress();
			return archiveResult;
		}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback) {
			return ProcessStandardCard(logger, callback, "Precision Planting", "Gen1-2", CardManager.Key);
		}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb) {
			//cb None yet for this.
			foreach (HarvestCardFile tempFile in this.Files.OrderBy((i) => { return i.Key; })) {
				mpnFieldOpsCardFileReadResult card = new mpnFieldOpsCardFileReadResult(tempFile.FullPath,
					"Precision Planting CSV and DAT",
					"Gen 1-2",
						tempFile.Properties.Keys.Where(
							t => t == FarmPropertyName || t == FieldPropertyName).ToDictionary(
							t => t, t => tempFile.Properties[t].Value));
				card.CardManager = CardManager.Key;
				yield return card;
			}
		}
	}
}
