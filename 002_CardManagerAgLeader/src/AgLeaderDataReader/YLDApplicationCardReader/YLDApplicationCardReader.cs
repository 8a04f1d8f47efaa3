/*
 * Reads AgLeader .yld files whose device-reported Type is not "Grain Harvest" through COM FODM
 * device and driver objects, lists them as card files, archives the selected ones and turns each
 * into a planting field op with a seed product. GetCardLocations finds the folders holding .yld
 * files. GetFileList points the shared _device at each folder and builds card files from what the
 * driver reports, and FilesCore caches that list. Archive and GetSummary work from Files, while
 * ProcessOneFileType reads each selected file on its own into a temporary export, imports it, then
 * runs CreateProducts and PostProcessOpRegions on the result. _fodd and _device are created on
 * first need, and _device is dropped after processing so the next read recreates it.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
	public class YLDApplicationCardReader : mpnFieldOpsCardReader
	{
		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly Guid _key = new Guid("486cc642-04a5-48ea-8ff1-702d25863fbb");
		private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
		/// <summary>
		/// COM ProgID of the AgLeader driver; GetFileList and ProcessOneFileType create _fodd from
		/// it with Activator, and only GetFileList throws ApplicationException when that yields
		/// null.
		/// </summary>
		private readonly string _foddProgID = "alFOD2.alAppDriver";
		/// <summary>
		/// These names serve both as the property definitions built in GetFileList and as lookup
		/// keys on card-file properties; only device properties whose key matches a defined name
		/// are copied into a card file.
		/// </summary>
		internal const string SizePropertyName = "Size";
		internal const string SerialPropertyName = "SerialNumber";
		internal const string VersionPropertyName = "Version";
		internal const string RecordsPropertyName = "Records";
		internal const string TypePropertyName = "Type";
		internal const string InternalIDPropertyName = "InternalID";
		internal const string CardIDPropertyName = "CardID";
		/// <summary>
		/// Created lazily from the FODM.foDevice ProgID and shared by GetFileList and
		/// ProcessOneFileType; each use reloads the driver and resets Folder, and
		/// ProcessOneFileType sets it to null when done.
		/// </summary>
		private IfoDevice _device;
		private IfoFODD _fodd;
		/// <summary>
		/// Cache for FilesCore, filled on first access only when HasData is true.
		/// </summary>
		private mpnCardFiles _files;

		public override string TypeOfFieldOps => "";

        public YLDApplicationCardReader(string baseFolder, mpnCardManager manager, TorraNor.LandeFen.CardManager.mpnCardOptions options)
			: base(_key, baseFolder, manager, options)
		{

			// The driver scan runs only when some .yld file exists below the folder, and
			// breakOnAny=true stops it at the first qualifying file, so HasData only records
			// whether one exists; with no .yld files HasData is not set here.
			if (EnumerateValidFiles(baseFolder, "*.yld", SearchOption.AllDirectories).Any())
			{
				HasData = GetFileList(BaseFolder, true).Any();
			}
		}

		/// <summary>
		/// Gets the files.
		/// </summary>
		protected override mpnCardFiles FilesCore
		{
			get
			{
				// The full scan (breakOnAny=false) runs once and later reads return the cached
				// list, so files added to the folder afterward are not seen by this instance.
				if (_files == null && HasData)
				{
					_files = GetFileList(BaseFolder, false);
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
			files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4, 0);
			files.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string), 4, 0);
			files.PropertyDefinitions.AddPropertyDefinition(RecordsPropertyName, typeof(string), 4, 0);
			files.PropertyDefinitions.AddPropertyDefinition(TypePropertyName, typeof(string), 25, 0);
			files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), 25, 0);
			files.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string), 25, 0);
			files.PropertyDefinitions.AddPropertyDefinition(InternalIDPropertyName, typeof(string), 25, 0);
			files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25, 0);
			files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), 25, 0);

			// Any exception, including a failed COM load, is logged and the files gathered so far
			// are returned, so callers get a partial or empty list instead of an error.
			try
			{
				if (!Directory.Exists(baseFolder)) return files;

				var cardLocations = GetCardLocations(baseFolder);

				// Each location is a directory path, not a file, and becomes _device.Folder.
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
					// The driver is loaded again for every folder before Folder is set, so the
					// device lists that folder's files through the AgLeader driver.
					_device.LoadDriver(_fodd);
					_device.Folder = fileName;

					foreach (IfoFile file in _device.Files)
					{
						var fi = new FileInfo(file.FullPath);
						// The card file takes the device file's key, so later lookups such as
						// Files[key] in ProcessOneFileType match the device's own keys.
						YLDApplicationCardFile mapFile = new YLDApplicationCardFile(file.Key, fi, this);

						// Season is fixed at "0", which GetSummary's crop-year filter drops as not
						// positive; the date is the file's last write time.
						mapFile.Season = "0";
						mapFile.Date = fi.LastWriteTime;
						// Task is read only when the device reports a Task property, otherwise it
						// is empty.
						mapFile.Task = file.Properties["Task"] != null ? file.Properties["Task"].Value : string.Empty;

						// Device values overwrite anything the card file already holds under the
						// same key.
						foreach (IfoProperty prop in file.Properties)
						{
							if (files.PropertyDefinitions.Contains(prop.Key))
							{
								mapFile.Properties[prop.Key] = prop.Value;
							}
						}
						// Grain harvest files are left out of this list; every other type is
						// added.
						if (file.Properties[TypePropertyName].Value != "Grain Harvest")
						{
							files.Add(mapFile);
							// With breakOnAny the method returns after the first file added, which
							// is all the constructor needs to set HasData.
							if (breakOnAny) return files;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error in YLDApplicationCardReader.GetFileList()", mpnLogMsgType.General, ex);
			}
			return files;
		}

		/// <summary>
		/// Gets the summary.
		/// </summary>
		public override string GetSummary()
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));
				// A card is listed when at least one of its files is selected, but the figures
				// below cover all of that card's files, selected or not; the cast assumes every
				// file in Files is a YLDApplicationCardFile.
				var locations = Files.Where(c => c.Selected == true).Select(c => c.CardID).Distinct();
				sb.Append(mpnCardSummaryFormatter.FormatCardCount(locations.Count()));
				foreach (var card in locations)
				{
					sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));
					var allData = Files.Where(c => c.CardID == card).Cast<YLDApplicationCardFile>();
					var selectedCount = allData.Where(c => c.Selected == true).Count();
					// Both starting values are replaced right away by Min and Max.
					var dataDateMin = DateTime.Now;
					var dataDateMax = DateTime.Parse("1/1/1970");

					// Files without a Date fall back to DefaultDate for the timeline and the date
					// list.
					dataDateMin = allData.Min(c => c.Date ?? c.DefaultDate);
					dataDateMax = allData.Max(c => c.Date ?? c.DefaultDate);
					var dates = allData.OrderBy(c => c.Date).Select(c => c.Date ?? c.DefaultDate).Distinct();
					// The grower list is always empty here, so FormatGrowers gets no names.
					var growerNames = new List<string>();
					// Keeps distinct positive integer seasons and drops "0" or text that is not a
					// number; seasons "0", "2", "2" yield just 2.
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
			// The progress total counts all files, but only selected files call Increment below.
			mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
			var result = new mpnArchiveResult(archive);
			// Both counters run across all cards and are not reset per card, so the notification
			// text counts files seen so far in the whole run.
			var fileCount = 0;
			var fileCountZeroRecords = 0;
			cb.ShowProgress(0, Files.Count(), "Copying files");
			try
			{
				// Each distinct CardID (the file's folder) gets its own list of archive sets,
				// added to the result once that card's files are done.
				foreach (var card in Files.Select(c => c.CardID).Distinct())
				{
					var cardFiles = Files.Where(c => c.CardID == card);
					ArchiveDataSet.ArchiveSetRow archiveSetRow = null;
					mpnArchiveSetList archiveSets = new mpnArchiveSetList();
					foreach (mpnCardFile file in cardFiles.Where(f => f.Selected == true))
					{
						fileCount++;

						var season = file.Season;
						var taskName = "Application";
						// A file whose Records property reads "0" is deselected and taken out of
						// fileCount, so the Selected check below skips copying it. Example: file A
						// with 0 records, then B with 5; after A zero=1 and count=0, after B
						// count=1, and B's new set gets "1 selected files ... The remaining 1
						// selected files will be processed."
						var records = file.Properties[RecordsPropertyName];

						// if # of records is 0, don't bother copying to the archive
						if (records != null && records.ToString().Equals("0", StringComparison.OrdinalIgnoreCase))
						{
							fileCountZeroRecords++;
							fileCount--;
							file.Selected = false;
						}

						// Increment runs even for zero-record files; when it returns false only
						// this card's loop stops, and the outer loop moves on to the next card.
						if (!cb.Increment())
						{
							break;
						}

						try
						{
							string fileName = Path.GetFileName(file.FullPath);
							// With onlyNewData, a file whose name the archive already holds under
							// this card manager's key is skipped.
							if (file.Selected && (!onlyNewData || !archive.HasFile(CardManager.Key, fileName)))
							{
								// The task name is fixed, so within a card all files with the same
								// season share one archive set, and a new set is made only for a
								// season not yet seen.
								archiveSetRow = archiveSets.FindLastByTaskNameAndSeason(taskName, season);

								if (archiveSetRow == null)
								{
									archiveSetRow = CreateArchiveSet(archive, file, cropYear, taskName, comment);
									archiveSets.Add(archiveSetRow);

									// The zero-record note is attached only when a set is created,
									// so zero-record files met after a card's set exists are
									// counted but reported only on a later new set.
									if (fileCountZeroRecords > 0)
									{
										var msg = string.Format("{0} selected files contained no GPS acres",
											fileCountZeroRecords)
										+ " and will not be archived or processed. "
										+ string.Format("The remaining {0} selected files will be processed.",
											fileCount);
										result.AddArchiveSetMessage(archive, archiveSetRow.ArchiveSetKey, "", ArchiveDataSet.MessageType.Notification, msg);
									}
								}

								string rawFolder = archiveSetRow.RawFolder;
								Directory.CreateDirectory(rawFolder);
								var destFile = Path.Combine(rawFolder, file.Name);
								// Overwrites any earlier copy with the same name in the raw
								// folder.
								File.Copy(file.FullPath, destFile, true);

								// The folder's Config.xml is copied once per raw folder, and an
								// existing copy there is kept.
								var srcConfig = Path.Combine(Path.GetDirectoryName(file.FullPath), "Config.xml");
								var dstConfig = Path.Combine(rawFolder, "Config.xml");
								if (!File.Exists(dstConfig) && File.Exists(srcConfig))
								{
									File.Copy(srcConfig, dstConfig, true);
								}

								// Size is in whole KB, truncated: 1535 bytes gives 1.
								int fileSize = (int)(new FileInfo(file.FullPath).Length / 1024);

								archiveSetRow.AddFile(fileName, fileSize);
							}
						}
						catch (Exception ex)
						{
							// A failing file is logged and, if a set has been used for this card,
							// recorded as a warning on the last one; the remaining files go on.
							_logger.Error("YLD Application Archive: " + ex.Message);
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
				_logger.Error("YLD Application Archive: ", ex);
			}
			finally
			{
				// Progress ends even if the loop throws, and the result returned holds the sets
				// gathered before the failure.
				cb.EndProgress();
			}
			return result;
		} // eo Archive

		/// <summary>
		/// Processes the specified callback.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			// Returns the iterator directly, so no reading happens until the caller enumerates it.
			return ProcessOneFileType(callback);
		}

		/// <summary>
		/// Processes the one file type.
		/// </summary>
		/// <param name="cb">The cb.</param>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
		{
			// This method is an iterator, so everything in it, including creating the COM objects,
			// runs only once enumeration starts.
			if (_fodd == null)
			{
				_fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
			}
			if (_device == null)
			{
				_device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
			}
			// A null callback is replaced so the later EndProgress call has a target.
			if (cb == null)
			{
				cb = new mpnCallbackForwarder(null);
			}
			var filesKeep = new HashSet<string>();
			var filesExport = new Dictionary<string, string>();  // KEY: FileKey  Value: ExportFileName

			// enumerate through device files
			_device.LoadDriver(_fodd);
			_device.Folder = BaseFolder;
			// Each card file is tested with GetShouldProcessFile, and keys go into a set, so each
			// file is read at most once.
			foreach (mpnCardFile file in Files)
			// the only way to capture files selected (even ones with short reads) is to iterate over Files
			{
				if (GetShouldProcessFile(file))
				{
					filesKeep.Add(file.Key);
				}
			}

				foreach (var fileKeep in filesKeep)
				{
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

						// A file whose summary has no regions gets no export and so no result.
						if ((summary != null) && (summary.Regions.Count > 0))
						{
							var tempFilename = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid().ToString() + ".tmp");
							// Exports to a uniquely named temp file with a fixed contents value;
							// the file key is mapped to that path for the import pass below.
							summary.ExportFile(tempFilename, (FODM_SummaryContents)32767);
							filesExport.Add(fileKeep, tempFilename);
						}
						summary = null;
					}
					catch (Exception ex)
					{
						// A read failure is logged and only that file is dropped.
						_logger.Error(ex.Message);
					}
				}
			// Releases the device so a later call creates a fresh one; _fodd is kept.
			_device = null;

			// parse temp files and extract field ops from them
			foreach (var kvp in filesExport)
			{
				// Each exported file gets its own field-op collection holding one Planting field
				// op, and yields at most one result.
				mpnFieldOps fieldOps = new mpnFieldOps();
				mpnFieldOpRow fieldOp = null;
				var readerErrors = new List<mpnFieldOpsCardFileReadError>();
				try
				{
					if (fieldOp == null)
					{
						var taskName = "Planting";
						var opTaskType = mpnFieldOpTaskTypes.Planting;
						fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, mpnFieldOpTask.Convert(opTaskType)) { Name = taskName, SrcName = taskName };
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
					_logger.Error("Error reading YLD Application data: " + ex.Message, ex);
					readerErrors.Add(new mpnFieldOpsCardFileReadError(ex));
				}

				// fieldOp is set before the import, so these steps run even when the import failed
				// part way; CreateProducts sits outside the try, so its exception for a region
				// without sensors propagates out of the enumeration.
				if (fieldOp != null)
				{
					CreateProducts(fieldOp);

					PostProcessOpRegions(fieldOp);
				}
				TorraNor.FieldOps.Editors.mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
				// A result is yielded only when regions remain or an error was recorded, so a file
				// whose regions were all removed by CreateProducts yields nothing.
				if (fieldOps.GetAllOpRegions().Any() || readerErrors.Any())
				{
					var cardFile = Files[kvp.Key];
					yield return new mpnFieldOpsCardFileReadResult(this, cardFile, fieldOps, readerErrors);
				}
			}
			// Progress ends only when the caller enumerates to the end.
			cb.EndProgress();
		}

		/// <summary>
		/// Creates seed products for op regions that have no products and a single rate sensor, and removes
		/// op regions whose sensor is measured in a length unit.
		/// </summary>
		/// <param name="fieldOp">The field op.</param>
		/// <returns><c>true</c> if at least one product was created.</returns>
		public bool CreateProducts(mpnFieldOpRow fieldOp)
		{
			var result = false;
			// Iterates over a copy because regions with a length-unit sensor are removed from
			// fieldOp.OpRegions inside the loop.
			foreach (mpnOpRegionRow opRegion in fieldOp.OpRegions.ToList())
			{
				// Every region is stamped with the monitor brand, model and card manager key,
				// whether or not it gets a product.
				opRegion.MonitorBrand = "AgLeader";
				opRegion.MonitorModel = "PF3000";
				opRegion.CardManagerRef = CardManager.Key;

				// Only regions with no products, at most one component and at most one sensor get
				// a product; among those, one with zero sensors throws and ends the whole call.
				if ((opRegion.ProductUses.Count <= 0) && (opRegion.ComponentUses.Count <= 1) && 	(opRegion.SensorUses.Count <= 1))
				{
					if (opRegion.SensorUses.Count == 0)
					{
						throw new Exception("There are no sensors on this data");
					}

					// A sensor whose unit falls in the length domain marks the region for removal
					// instead of a product.
					if (mpnUOM.GetUOM(opRegion.SensorUses[0].Unit).Domain == mpnDomains.Length)
					{
						// skip zero length placeholders at beginning/end of swath which wound up being stored as opregions.
						fieldOp.OpRegions.Remove(opRegion);
					}
					else
					{
						// edit component/sensor names. user-facing class/components need to be Seeding/Seed Rate/SeedRate for APV to display
						opRegion.ComponentUses[0].Name = "Seeding";
						opRegion.SensorUses[0].Name = "Seed Rate";
						opRegion.SensorUses[0].Classification = "SeedRate";

						// setup the containers when none exists - use all sensors connected to no other sensor.
						if (opRegion.ContainerUses.Count == 0)
						{
							// When the region has no container, one "Hoppers" container is added
							// and every sensor without slave sensors is attached to it.
							var containerUse = opRegion.ContainerUses.Add();
							containerUse.Name = "Hoppers";
							containerUse.SrcName = "Hoppers";
							foreach(var sensor in opRegion.SensorUses)
							{
								if (!sensor.GetSlaveSensors().Any())
								{
									sensor.ContainerUseKey = containerUse.Key;
								}
							}
						}

						// Determine name to use from datastore
						var seedName = "Unknown";
						// Later lookups win, so LoadVar beats Variety, which beats Load, and with
						// none present the name stays "Unknown".
						mpnTaskPropertyUseRow taskPropertyUseRow = opRegion.TaskPropertyUses.FindByName("Load");
						if (taskPropertyUseRow != null)
						{
							seedName = taskPropertyUseRow.Value;
						}
						taskPropertyUseRow = opRegion.TaskPropertyUses.FindByName("Variety");
						if (taskPropertyUseRow != null)
						{
							seedName = taskPropertyUseRow.Value;
						}
						taskPropertyUseRow = opRegion.TaskPropertyUses.FindByName("LoadVar");       // as seen in XML
						if (taskPropertyUseRow != null)
						{
							seedName = taskPropertyUseRow.Value;
						}

						// Keeps the text after the first colon when it is not blank: "Corn: X12"
						// becomes "X12", while "Corn:" stays as it is.
						if (seedName.Contains(":"))
						{
							string[] split = seedName.Split(new char[] { ':' }, 2);
							if (split.Length > 1 && split[1].Trim().Length > 0)
							{
								seedName = split[1].Trim();
							}
						}

						// The product is created as a solid seed with rates in seeds per acre.
						mpnProductUseRow productUse = opRegion.ProductUses.Add();
						productUse.ProductLotRef = null;
						productUse.Name = seedName;
						productUse.ProductForm = mpnProductForm.Solid;
						productUse.ProductType = mpnProductType.Seed;
						productUse.SrcName = seedName;
						productUse.SrcRateUnit = "seeds/acre";
						productUse.SrcQuantityUnit = "seeds";
						productUse.SrcAreaUnit = "acre";

						// stitch containers and product use together
						foreach (mpnContainerUseRow containerUse in opRegion.ContainerUses)
						{
							// The product is linked to every container without child containers,
							// including a Hoppers container made above.
							if (!containerUse.GetChildContainerUses().Any())
							{
								opRegion.ContainerProductUses.Add(Guid.NewGuid(), productUse.Key, containerUse.Key);
							}
						}
						// Set once any region gets a product; ProcessOneFileType ignores this
						// return value.
						result = true;
					}
				}
			}
			return result;
		}  //eof CreateProducts

		/// <summary>
		/// Gets the card locations.
		/// </summary>
		/// <param name="rootFolder">The root folder.</param>
		protected override IEnumerable<string> GetCardLocations(string rootFolder)
		{
			// Collects each distinct folder holding at least one valid .yld file at any depth; on
			// an error it logs and returns the list as it stands.
			List<string> locations = new List<string>();

			try
			{
				var files = EnumerateValidFiles(rootFolder, "*.yld", SearchOption.AllDirectories);
				locations.AddRange(files.Select(c => new FileInfo(c).Directory.FullName).Distinct());
			}
			catch (Exception ex)
			{
				_logger.Error("Error attempting to process folder: " + rootFolder, ex);
			}

			return locations;
		}
	} // eo class YLDApplicationCardReader
}
