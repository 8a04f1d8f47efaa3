/*
 * Lists, archives and imports yield data from a folder of .pfl files, read through COM-created
 * FODM device and driver objects. The constructor runs a short listing to set HasData, and
 * FilesCore later builds and caches the full list of card files and their driver properties.
 * GetSummary turns that list into an HTML report. Archive copies the selected raw files into
 * archive sets. ProcessOneFileType reads each selected file on its own through the device into a
 * temporary summary export, then imports it into a harvest field operation. The driver and device
 * fields are created lazily and shared by the listing and processing paths.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
	public class PFLCardReader : mpnFieldOpsCardReader
	{
		/// <summary>
		/// Created on first use by GetFileList or ProcessOneFileType. ProcessOneFileType clears it
		/// after reading, so the next use creates a new device.
		/// </summary>
		private IfoDevice _device;
		private IfoFODD _fodd;
		/// <summary>
		/// Cache for FilesCore; once it is set, the folder is not listed again.
		/// </summary>
		private mpnCardFiles _files;

		/// <summary>
		/// Driver property keys. A driver property is copied onto a card file only if GetFileList
		/// registered its key.
		/// </summary>
		internal const string SizePropertyName = "Size";
		internal const string SerialPropertyName = "SerialNumber";
		internal const string VersionPropertyName = "Version";
		internal const string RecordsPropertyName = "Records";
		internal const string TypePropertyName = "Type";
		internal const string InternalIDPropertyName = "InternalID";

		public override string TypeOfFieldOps
		{
			get { return ""; }
		}

		#region private fields

		private static readonly ILog _logger =
			LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Identity passed to the base reader.
		/// </summary>
		private static readonly Guid _key = new Guid("3f8b6936-a0ed-4537-91fb-9db0dfe9285f");

		private readonly string _foddProgID = "alFOD2.alHarvestDriver";
		private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

		#endregion private fields

		#region Public Constructors

		/// <summary>
		/// Searches only the top level of the folder. GetFileList stops at the first file here, so
		/// HasData is true when the device reports at least one file.
		/// </summary>
		public PFLCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
			: base(_key, baseFolder, manager, options)
		{
			if (Directory.GetFiles(baseFolder, "*.pfl", SearchOption.TopDirectoryOnly).GetLength(0) > 0)
			{
				HasData = GetFileList(BaseFolder, true).Any();
			}
		}

		#endregion Public Constructors

		#region Protected Properties

		/// <summary>
		/// Returns null while HasData is false, because no list is ever built.
		/// </summary>
		protected override mpnCardFiles FilesCore
		{
			get
			{
				if (_files == null && HasData)
				{
					_files = GetFileList(BaseFolder);
				}
				return _files;
			}
		}

		#endregion Protected Properties

		#region Private Methods

		/// <summary>
		/// The definitions below decide which driver properties are kept and how each is filtered.
		/// Any failure is logged and whatever was collected so far is returned.
		/// </summary>
		private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny = false)
		{
			mpnCardFiles retval = new mpnCardFiles();

			retval.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof(string),
				mpnPropertyFilterMethods.Contains);
			retval.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string),
				mpnPropertyFilterMethods.Contains);
			retval.PropertyDefinitions.AddPropertyDefinition(RecordsPropertyName, typeof(string),
				mpnPropertyFilterMethods.Contains);
			retval.PropertyDefinitions.AddPropertyDefinition(TypePropertyName, typeof(string),
				mpnPropertyFilterMethods.Begins);
			retval.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string),
				mpnPropertyFilterMethods.Begins);
			retval.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string),
				mpnPropertyFilterMethods.Begins);
			retval.PropertyDefinitions.AddPropertyDefinition(InternalIDPropertyName, typeof(string),
				mpnPropertyFilterMethods.Begins);
			retval.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.DatePropertyName, typeof(string),
				mpnPropertyFilterMethods.Begins);

			try
			{
				if (Directory.Exists(baseFolder) && mpnCardReader
						.EnumerateValidFiles(baseFolder, "*.pfl", SearchOption.TopDirectoryOnly).Any())
				{
					// The driver is created once and reused; its context is set only at creation.
					if (_fodd == null)
					{
						_fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
						if (_fodd == null)
						{
							throw new ApplicationException("Unable to load AgLeader FODD");
						}
						//Driver context of yield.
						_fodd.Context = "Yield";
					}
					if (_device == null)
					{
						_device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
					}
					if (_device == null)
					{
						throw new ApplicationException("Unable to load FODM Device");
					}
					// The driver is loaded before Folder is assigned.
					_device.LoadDriver(_fodd);
					_device.Folder = baseFolder;
					foreach (IfoFile file in _device.Files)
					{
						FileInfo fi = new FileInfo(file.FullPath);
						PFLCardFile cardFile = new PFLCardFile(file.Key, fi, this);
						// Every file gets season "0", so Archive groups them all under one season
						// folder.
						cardFile.Season = "0";
						cardFile.Date = fi.LastWriteTime;
						// Falls back to an empty task when the driver gives no "Task" property.
						cardFile.Task = file.Properties["Task"] != null ? file.Properties["Task"].Value : string.Empty;
						foreach (IfoProperty prop in file.Properties)
						{
							if (retval.PropertyDefinitions.Contains(prop.Key))
							{
								cardFile.Properties[prop.Key] = prop.Value;
							}
						}

						retval.Add(cardFile);

						// With breakOnAny, the list holds only the first file, which is enough to
						// answer whether data exists.
						if (breakOnAny)
						{
							return retval;
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error in PFLCardReader.GetFileList()", default(mpnLogMsgType), e);
			}
			return retval;
		}

		#endregion Private Methods

		#region Public Methods

		/// <summary>
		/// Builds an HTML summary. Any exception is swallowed and the HTML built so far is
		/// returned.
		/// </summary>
		public override string GetSummary()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(string.Format(
				"<p><font size='3' face='verdana' color='red'><b>{0} Summary</b></font></p><font size='2' face='verdana'>",
				Name));
			try
			{
				// Starting at now and at 1970 lets the first file narrow both ends. With no files,
				// the range prints now to 1970.
				DateTime startDate = DateTime.Now;
				DateTime endDate = DateTime.Parse("1/1/1970");
				List<int> seasons = new List<int>();
				int selectedFileCount = 0;
				List<DateTime> dates = new List<DateTime>();
				List<string> owners = new List<string>();

				foreach (PFLCardFile file in Files)
				{
					DateTime date = file.Date ?? file.DefaultDate;

					if (date < startDate)
					{
						startDate = date;
					}
					// The nullable Date is compared here. A file without a date never moves
					// endDate, although its default date can still move startDate.
					if (file.Date > endDate)
					{
						endDate = date;
					}
					if (file.Selected)
					{
						selectedFileCount++;
						dates.Add(date);
					}
					if (file.Season != null)
					{
						// Unparsable seasons become -1. Only positive, distinct seasons count, and
						// the multi-year list appears only with two or more.
						int season = file.Season.TryParse(-1);
						if (season > 0 && !seasons.Contains(season))
						{
							seasons.Add(season);
						}
					}
				}

				sb.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count,
					startDate, endDate));
				if (seasons.Count > 1)
				{
					sb.Append("<p>Multiple years of data were found on the card:");
					sb.Append("<ul>");
					foreach (int season in seasons)
					{
						sb.Append(string.Format("<li>{0}</li>", season));
					}
					sb.Append("</ul></p>");
				}
				sb.Append(string.Format("<p>{0} of {1} files selected", selectedFileCount, Files.Count));
				if (owners.Count > 1)
				{
					sb.Append(string.Format("<p>This card contains the data for the growers listed below:", Array.Empty<object>()));
					sb.Append("<ul>");
					foreach (string owner in owners)
					{
						sb.Append(string.Format("<li>{0}</li>", owner));
					}
					sb.Append("</ul></p>");
				}
				sb.Append("<p>Individual file dates are listed below:");
				sb.Append("<ul>");
				foreach (DateTime dt in dates)
				{
					sb.Append(String.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", dt));
				}
				sb.Append("</ul>");
				sb.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
			}
			catch { }


			return sb.ToString();
		}

		/// <summary>
		/// Copies each selected file into a "Harvest" archive set keyed by season, and returns the
		/// sets along with their messages.
		/// </summary>
		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData,
			string comment, int? cropYear, bool disableSplitting = false)
		{
			mpnCallbackForwarder callbackForwarder = new mpnCallbackForwarder(callback);

			mpnArchiveResult retval = new mpnArchiveResult(archive);
			int numberProcessed = 0;
			int noAcreage = 0;
			ArchiveDataSet.ArchiveSetRow ArchiveSet = null;

			callbackForwarder.ShowProgress(0, Files.Count, "Copying files");

			foreach (mpnCardFile file in Files)
			{
				if (file.Selected)
				{
					numberProcessed++;

					//AgLeader data doesn't appear to have grower or farm labels.
					string seasonFolder = file.Season;
					string seasonTaskFolder = "Harvest";

					// A Records value of "0" means no acreage. Such a file is deselected on the
					// card itself, and it is taken back out of the processed count.
					object value = file.Properties[RecordsPropertyName];
					if (value != null && value.ToString().Equals("0", StringComparison.OrdinalIgnoreCase))
					{
						noAcreage++;
						numberProcessed--;
						file.Selected = false;
					}

					// A false result from Increment stops the loop, and the sets built so far are
					// returned.
					if (!callbackForwarder.Increment())
					{
						break;
					}
					try
					{
						string sourceFilename = Path.GetFileName(file.FullPath);

						// With onlyNewData, files already in the archive under this card manager's
						// key are skipped by file name.
						if (file.Selected && (!onlyNewData || !archive.HasFile(CardManager.Key, sourceFilename)))
						{
							// Later files reuse the last set that has the same task and season.
							ArchiveSet = retval.ArchiveSets.FindLastByTaskNameAndSeason(seasonTaskFolder, seasonFolder);
							if (ArchiveSet == null)
							{
								ArchiveSet = CreateArchiveSet(archive, file, cropYear, seasonTaskFolder, comment);
								retval.ArchiveSets.Add(ArchiveSet);

								// The message is added only when a set is created and uses the
								// counts at that moment. For example, if two zero-record files
								// come before the first good one, it reads 2 skipped and 1
								// processed.
								if (noAcreage > 0)
								{
									string message =
										$"{noAcreage} selected files contained no GPS acres and will not be archived or processed.  The remaining {numberProcessed} selected files will be processed.";

									retval.AddArchiveSetMessage(archive, ArchiveSet.ArchiveSetKey, "",
										ArchiveDataSet.MessageType.Info, message, "");
								}
							}

							string newFolder = ArchiveSet.RawFolder;

							if (!Directory.Exists(newFolder))
							{
								Directory.CreateDirectory(newFolder);
							}

							string newFileName = Path.Combine(newFolder, file.Name);

							// Overwrites any copy already in the raw folder.
							File.Copy(file.FullPath, newFileName, true);
							// Size in whole KiB, truncated; a 2047-byte file counts as 1.
							int size = (int)(new FileInfo(file.FullPath).Length / 1024);

							ArchiveSet.AddFile(sourceFilename, size);
						}
					}
					catch (Exception e)
					{
						_logger.Error("PFL Archive: " + e.Message);
						// A failure before any set exists is only logged.
						if (ArchiveSet != null)
						{
							retval.AddArchiveSetMessage(archive, ArchiveSet.ArchiveSetKey, "",
								ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {e.Message}", "");
						}
					}
				}
			}

			callbackForwarder.EndProgress();
			return retval;
		}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(
			ImpnCallback callback)
		{
			return this.ProcessOneFileType(callback);
		}

		#endregion Public Methods

		#region Public Methods

		/// <summary>
		/// This is an iterator, so nothing runs, COM reads included, until the caller starts
		/// enumerating. The HashSet keeps each key once.
		/// </summary>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(
			ImpnCallback cb)
		{
			HashSet<string> selectedFileKeys = new HashSet<string>();
			Dictionary<string, string> fileToSummaryFolder = new Dictionary<string, string>();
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
			_device.LoadDriver(_fodd);
			_device.Folder = this.BaseFolder;
			try
			{
				//Get the selected file keys from the card.
				foreach (mpnCardFile cardFile in this.Files)
				{
					if (this.GetShouldProcessFile(cardFile))
						selectedFileKeys.Add(cardFile.Key);
				}
				//Read the selected files into summary files.  AgLeader summary files only contain 1 region.
				foreach (string key in selectedFileKeys)
				{
					// Only the matching file is selected, so ReadFiles reads that single file.
					foreach (IfoFile file in _device.Files)
					{
						file.Selected = file.Key.Equals(key);
					}
					IfoSummary summary = _device.ReadFiles();
					// Summaries with no regions are skipped. The others go to a temp file with a
					// GUID name, which is deleted after import.
					if (summary != null && summary.Regions.Count > 0)
					{
						string tmpReadSummary = Path.Combine(mpnTempPath.TorraNorTempPath, String.Format("{0}.tmp", Guid.NewGuid()));
						summary.ExportFile(tmpReadSummary);
						fileToSummaryFolder.Add(key, tmpReadSummary);
					}
					summary = null;
				}

			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				// One failure while reading discards every export, so nothing is yielded from this
				// call.
				fileToSummaryFolder.Clear();
			}
			_device = null;


			// Each temp export becomes its own field-ops set with one harvest operation.
			foreach (KeyValuePair<string, string> readFile in fileToSummaryFolder)
			{
				mpnFieldOps fieldOps = new mpnFieldOps();
				mpnFieldOpRow harvestFieldOp = null;
				List<mpnFieldOpsCardFileReadError> errors = new List<mpnFieldOpsCardFileReadError>();
				try
				{
					if (harvestFieldOp == null)
					{
						string name = "Harvest";
						mpnFieldOpTaskTypes taskType = mpnFieldOpTaskTypes.Harvest;
						harvestFieldOp = new mpnFieldOpRow(Guid.NewGuid(), name, mpnFieldOpTask.Convert(taskType))
						{
							Name = name, SrcName = name
						};
						fieldOps.Add(harvestFieldOp);
					}
					string readFolder = readFile.Value;
					mpnFODMImporter importer = new mpnFODMImporter(harvestFieldOp);
					importer.ImportFODMTablesFromFile(readFolder);
					// If the import throws, this delete is skipped.
					File.Delete(readFolder);
				}
				catch (Exception e)
				{
					_logger.Error("Error reading PFL data: " + e.Message, e);
					errors.Add(new mpnFieldOpsCardFileReadError(e));
				}
				if (fieldOps.Any())
				{
					foreach (mpnOpRegionRow region in harvestFieldOp.OpRegions)
					{
						// Stamps the fixed monitor details and card manager key on every imported
						// region before post-processing.
						region.MonitorBrand = "AgLeader";
						region.MonitorModel = "PF3000 Cotton";
						region.CardManagerRef = this.CardManager.Key;
					}
					this.PostProcessOpRegions(fieldOps);
				}

				mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
				// A result is yielded when there are regions or errors. A file that imports
				// without regions yields nothing.
				if (fieldOps.GetAllOpRegions().Any() || errors.Any())
				{
					// The card file is looked up by the key it was read under.
					mpnCardFile file = this.Files[readFile.Key];
					yield return new mpnFieldOpsCardFileReadResult(this, file, fieldOps, errors);
				}
			}
			// Called only after every result has been yielded.
			cb.EndProgress();
		}
		#endregion Public Methods
	}
}
