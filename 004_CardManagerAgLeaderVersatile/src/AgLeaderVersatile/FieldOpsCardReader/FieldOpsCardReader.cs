/*
 * Reads a folder of .agdata log files into field operation data. The constructor checks for data
 * with a quick file listing, and FilesCore builds the full list on first access, taking the device
 * name from the first file. GetSummary and Archive work over the selected files.
 * ProcessOneFileType walks the files, keeps one AgLeaderReader open per .agdata file, groups
 * records under task rows by name, and yields a batch whenever the covered area passes a limit,
 * then a final batch for the rest. FixupFieldOps stamps the monitor brand, model and card manager
 * key on each region before a batch is yielded.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Geometry.Converters;
using TorraNor.Utilities.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
	{
	public abstract class FieldOpsCardReader : mpnFieldOpsCardReader
		{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Running total of AreaCovered, in the units AreaCovered uses, beyond which
		/// ProcessOneFileType yields the current batch and starts a new one.
		/// </summary>
		private const double MaxAreaToProcessInMemory = 750000.0;
		/// <summary>
		/// Cached file list, which stays null until FilesCore runs while HasData is true.
		/// </summary>
		private mpnCardFiles _files;

		protected FieldOpsCardReader(Guid key, string baseFolder, BaseCardManager manager, mpnCardOptions options)
			: base(key, baseFolder, manager, options)
			{
			// GetFileList runs with breakOnAny true only when some .agdata file exists anywhere
			// under the folder; otherwise HasData is not set here.
			if (Directory.EnumerateFiles(baseFolder, "*.agdata", SearchOption.AllDirectories).Any())
				HasData = GetFileList(baseFolder, true).Any();
			}

		#region Data
		protected string DeviceName { get; set; }
		#endregion

		#region mpnFieldOpsCardReader Implementation
		public override string GetSummary()
			{
			var builder = new StringBuilder();

			try
				{
				builder.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));

				// The Cast requires every listed file to be a LogCardFile.
				var logCardFiles = Files.Where(c => c.Selected).Cast<LogCardFile>();

				var minDateText = DateTime.Now;
				var maxDateText = DateTime.Parse("1/1/1970");
				// With no selected file, Min throws and the catch below swallows it, so the
				// summary holds only the title.
				minDateText = logCardFiles.Min(c => c.Date);
				maxDateText = logCardFiles.Max(c => c.Date);

				var sortedData = logCardFiles.OrderBy(c => c.Date).Select(c => c.Date);
				var uniqueData = sortedData.Distinct();

				var growerList = logCardFiles.Where(c => c.Properties["Grower"] != null).Select(c => c.Properties["Grower"]
				   .ToString()).Distinct();
				// Only seasons that parse to a positive integer count as crop years, with
				// duplicates removed.
				var cropYears = logCardFiles.Where(c => c.Season.TryParse<int>() > 0).Select(c => c.Season.TryParse<int>().Value).Distinct();
				builder.Append(mpnCardSummaryFormatter.FormatGrowers(growerList));
				builder.Append(mpnCardSummaryFormatter.FormatCropYears(cropYears));

				builder.Append(mpnCardSummaryFormatter.FormatFileTimeline(logCardFiles.Count(), minDateText, maxDateText));

				builder.Append(mpnCardSummaryFormatter.FormatLine($"{logCardFiles.Count()} of {Files.Count()} files selected"));
				builder.Append(mpnCardSummaryFormatter.FormatDates(uniqueData));
				builder.Append(mpnCardSummaryFormatter.FormatTrademark());
				}
			catch
				{
				}

			return builder.ToString();
			}

		/// <summary>
		/// Copies each selected file into the raw folder of one archive set. The set is created for
		/// the first file actually copied, using that file's task, and all later files share it. If
		/// the callback returns false, the loop stops. A failure on one file is logged and the loop
		/// moves on.
		/// </summary>
		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
			{
			var cb = new mpnCallbackForwarder(callback);
			var returnValue = new mpnArchiveResult(archive);
			ArchiveDataSet.ArchiveSetRow archiveSet = null;
			var archived = new HashSet<string>();

			foreach (mpnCardFile file in Files)
				if (file.Selected)
					{
					var season = file.Season;
					var task = ((LogCardFile)file).Task;

					try
						{
						if (!cb.Increment())
							break;

						var rawFileName = Path.GetFileNameWithoutExtension(file.FullPath);

						// The set skips a path already copied in this call. With onlyNewData, a
						// file whose name without extension is already archived under this
						// manager's key is also skipped.
						if (!archived.Contains(file.FullPath))
							if (!onlyNewData || !archive.HasFile(CardManager.Key, rawFileName))
								{
								if (archiveSet == null)
									{
									archiveSet = CreateArchiveSet(archive, file, cropYear, task, comment);
									returnValue.ArchiveSets.Add(archiveSet);
									}

								var rawFolder = archiveSet.RawFolder;
								Directory.CreateDirectory(rawFolder);
								var rawFilePath = Path.Combine(rawFolder, rawFileName);
								File.Copy(file.FullPath, rawFilePath + ".agdata", true);
								archived.Add(file.FullPath);
								// Size is stored in whole kilobytes, truncated, so a file of 2,500
								// bytes records 2.
								archiveSet.AddFile(rawFileName, (int)(new FileInfo(file.FullPath).Length / 1024));
								}
						}
					catch (Exception ex)
						{
						_logger.Error(ex.Message);
						}
					}

			cb.EndProgress();
			return returnValue;
			}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
			{
			return ProcessOneFileType(callback);
			}

		/// <summary>
		/// Runs as an iterator, so nothing happens until the caller enumerates, and the finally
		/// block disposes the reader even if enumeration stops early.
		/// </summary>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
			{
			FieldOpsCardReader me = this;

			var returnValue = new mpnFieldOps();

			if (cb == null)
				cb = new mpnCallbackForwarder();

			var index = 0;
			mpnCardRegions cardRegions = null;
			double Area = 0;
			var directoryIndex = 1;
			AgLeaderReader reader = null;
			mpnCardProducts products = null;
			LogCardFile file = null;
			var errors = new List<mpnFieldOpsCardFileReadError>();
			var regionsByTask = new Dictionary<mpnFieldOpRow, mpnCardRegions>();

			try
				{
			foreach (LogCardFile cardFile in Files)
				{
				if (!cb.Increment())
					break;

				if (!GetShouldProcessFile(cardFile))
					continue;

				file = cardFile;

				// The first file opens a reader, and a new reader is opened whenever the file's
				// FullName differs from the loaded one. Consecutive entries from the same .agdata
				// therefore share one parse, and products are reset with each new file.
				if (reader == null)
					{
					reader = new AgLeaderReader(cardFile.FileInfo);
					var tokenSource = new CancellationTokenSource();
					reader.Reader.ReadFile(tokenSource.Token);
					tokenSource.Dispose();
					products = new mpnCardProducts();
					}
				else if (reader.AgDataFile != cardFile.FileInfo.FullName)
					{
					reader.Dispose();
					reader = new AgLeaderReader(cardFile.FileInfo);
					var tokenSource = new CancellationTokenSource();
					reader.Reader.ReadFile(tokenSource.Token);
					tokenSource.Dispose();
					products = new mpnCardProducts();
					}

				if (reader.Reader != null)
					{
					// Finds the log inside the loaded .agdata by the entry's GUID.
					var logFile = reader.Reader.FindLogFileByFileID(cardFile.AgLeaderLogFileGuid);

					index++;

					try
						{
						var name = string.Empty;
						mpnFieldOpRow task = null;
						mpnFieldOpTask desired = null;

						if (cardFile is AppliedCardFile)
							{
							name = cardFile.Task;
							desired = new mpnFieldOpTask(mpnFCD.Sprayer, mpnTaskState.Applied, mpnTaskCategory.Application, ~mpnTask.NotSet);
							}
						else if (cardFile is HarvestCardFile)
							{
							if ((cardFile as HarvestCardFile).IsForage)
								{
								name = "ForageHarvest";
								desired = new mpnFieldOpTask(mpnFCD.Sprayer, mpnTaskState.Applied, mpnTaskCategory.Harvest, mpnTask.ForageHarvest);
								}
							else
								{
								name = "Harvest";
								desired = new mpnFieldOpTask(mpnFCD.Sprayer, mpnTaskState.Applied, mpnTaskCategory.Harvest, mpnTask.Harvest);
								}
							}

						// Rows are matched by name within the current batch. For example, two
						// non-forage harvest files both land in the "Harvest" row and share its
						// regions, while applied files are grouped by their Task.
						task = returnValue.FirstOrDefault(item => item.Name == name);

						if (task == null)
							{
							task = new mpnFieldOpRow(Guid.NewGuid(), name, desired);

							task.Name = name;
							task.SrcName = name;
							task.GrowerXRef = cardFile.SrcGrowerKey;
							returnValue.Add(task);
							cardRegions = new mpnCardRegions(task);
							regionsByTask[task] = cardRegions;
							}
						else
							cardRegions = regionsByTask[task];

						if (cardFile is AppliedCardFile)
							{
							var (result, exception) = (cardFile as AppliedCardFile).ReadAsApplied(cb, index, task, cardRegions,
								logFile, products, CardOptions?.SensorClassificationFilter ?? mpnSensorClassification.SensorClassificationType.None);

							// Rethrowing sends the returned exception to the catch below, which
							// records it in errors so the remaining files still run.
							if (exception != null)
								{
								throw new Exception("AppliedCardFile.ReadAsApplied(...) threw exception", exception);
								}

							task.TaskType = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(task);
							}
						else
							{
							var (result, exception) = (cardFile as HarvestCardFile).ReadAsHarvest(cb, index, task, cardRegions,
								logFile, CardOptions?.SensorClassificationFilter ?? mpnSensorClassification.SensorClassificationType.None);

							if (exception != null)
								{
								throw new Exception("HarvestCardFile.ReadAsHarvest(...) threw exception", exception);
								}
							}
						}
					catch (Exception ex)
						{
						_logger.Error(ex.Message);
						errors.Add(new mpnFieldOpsCardFileReadError(ex));
						}
					}

				// Area is added even when the read failed or no reader was available.
				Area += cardFile.AreaCovered;

				// For example, two files of 400,000 each give 800,000 after the second, which
				// exceeds 750,000. The batch is then yielded with both files and the total
				// restarts at zero.
				if (Area > MaxAreaToProcessInMemory)
					{
					// Disposing here makes the next file reopen its .agdata, even when it is the
					// same one.
					reader.Dispose();
					reader = null;

					FixupFieldOps(returnValue);
					yield return new mpnFieldOpsCardFileReadResult(me, cardFile, returnValue, errors);

					returnValue = null;
					returnValue = new mpnFieldOps();
					directoryIndex++;
					Area = 0;
					errors = new List<mpnFieldOpsCardFileReadError>();
					}
				}

			// The final batch is reported against the last file that was processed.
			if (!returnValue.IsNullOrEmpty())
				{
				FixupFieldOps(returnValue);
				yield return new mpnFieldOpsCardFileReadResult(me, file, returnValue, errors);
				}

			cb.EndProgress();
				}
			finally
				{
				reader?.Dispose();
				}
			}

		/// <summary>
		/// Post-processes regions and applies the harvest cleanup before every region is tagged, so
		/// the tags also reach regions those steps produce.
		/// </summary>
		private void FixupFieldOps(mpnFieldOps fieldOps)
			{
			if (fieldOps != null)
				{
				PostProcessOpRegions(fieldOps);
				mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

				if (fieldOps.GetAllOpRegions().Any())
					{
					foreach (var oregion in fieldOps.GetAllOpRegions())
						{
						oregion.MonitorBrand = "AgLeader";
						oregion.MonitorModel = DeviceName ?? "";
						oregion.CardManagerRef = CardManager.Key;
						}
					}
				}
			}
		#endregion

		#region Class Overrides
		protected virtual mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
			{
			throw new NotImplementedException();
			}
		#endregion

		#region FieldOpsCardReader Implementation
		protected override mpnCardFiles FilesCore
			{
			get
				{
				// The full list is built once, with breakOnAny false. It stays null while HasData
				// is false.
				if (_files == null && HasData)
					{
					_files = GetFileList(BaseFolder, false);

					// The device name comes from the first listed file only.
					if (_files.Any())
						if (((LogCardFile)_files.First()).DeviceName.IsNotNullOrEmpty())
							DeviceName = ((LogCardFile)_files.First()).DeviceName;
					}

				return _files;
				}
			}
		#endregion
		}
	}
