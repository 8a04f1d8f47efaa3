/*
 * Finds harvest log files in a card folder and turns them into file lists, an HTML summary,
 * archive copies and harvest field operations. A file counts only if its name matches "*.X*" in
 * the top folder and its first ASCII line starts with "CN". The constructor does a cheap check
 * that stops at the first such file to set HasData, and FilesCore builds the full list on first
 * use. Archive and ProcessOneFileType then walk that shared Files list, honouring each file's
 * Selected flag and the callback's cancel signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;
using log4net;
using TorraNor.Utilities.UI;
using System.Reflection;
using System.Text;
using TorraNor.FieldOps.Enumerations;
using TorraNor.LandeFen.Data;
using static TorraNor.LandeFen.Data.ArchiveDataSet;
using TorraNor.FieldOps;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.Logging;
using TorraNor.FieldOps.Editors;

namespace TorraNor.LandeFen.CardManagers.Loup
{
	public class LoupCardReader : mpnFieldOpsCardReader
	{
		#region Constants and Fields

		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly Guid _key = new Guid("3b14d2b8-8215-40ac-86a7-a7f58043de63");
		internal const string DatePropertyName = "File Date";

		private mpnCardFiles _files;

		#endregion Constants and Fields

		#region Constructors and Destructors

		public LoupCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
		{
			// The wildcard pre-check skips opening any file when no name matches; only then are
			// headers read, and that scan stops at the first valid file.
			if (EnumerateValidFiles(baseFolder, "*.X*", SearchOption.TopDirectoryOnly).Any())
			{
				HasData = GetFileList(BaseFolder, true).Any();
			}
		}

		#endregion Constructors and Destructors

		#region Public Properties

		public override string TypeOfFieldOps
		{
			get
			{
				return "";
			}
		}

		#endregion Public Properties

		#region Properties

		protected override mpnCardFiles FilesCore
		{
			get
			{
				// The list is built once and kept, so files added to the folder later are not
				// seen; when HasData is false this stays null.
				if (_files == null && HasData)
				{
					_files = GetFileList(BaseFolder);
				}

				return _files;
			}
		}

		#endregion Properties

		#region Private Methods

		/// <summary>
		/// With breakOnAny set, returns as soon as one file passes the header check, so the
		/// constructor can test for data without building the whole list. Any exception is logged
		/// and whatever was gathered so far is returned.
		/// </summary>
		private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny = false)
		{
			var ret = new mpnCardFiles();

			ret.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof (string), 25, 0);
			ret.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4, 0);

			try
			{
				if (Directory.Exists(baseFolder))
				{
					var seFiles = EnumerateValidFiles(baseFolder, "*.X*", SearchOption.TopDirectoryOnly);
					if (seFiles.Any())
					{
						foreach (var seFile in seFiles)
						{
							// FileShare.ReadWrite lets the header be read even while another
							// process holds the file open for writing.
							using (FileStream fs = new FileStream(seFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								using (StreamReader reader = new StreamReader(fs, System.Text.Encoding.ASCII))
								{
									string head = reader.ReadLine();

									// An empty file gives a null first line, and that file is only
									// logged at debug level, not listed.
									if (head != null && head.StartsWith("CN"))
									{
										var fileInfo = new FileInfo(seFile);
										var file = new LoupCardFile(GetStandardFileKey(fileInfo), fileInfo, this);
										ret.Add(file);

										if (breakOnAny)
										{
											fs.Close();
											return ret;
										}
									}
									else
									{
										_logger.Debug("Loup Logs:  Not a valid Loup File " + seFile);
									}
								}
							}
						}						
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + ex.Message, default(mpnLogMsgType), ex);
			}

			return ret;
		}

		public override string GetSummary()
		{
			var sb = new StringBuilder();

			sb.Append($"<p><font size='3' face='verdana' color='black'><b>{Name} Summary</b></font></p><font size='2' face='verdana'>");

			try
			{
				// minDate starts at the current time and maxDate at 1970, so the first file pulls
				// both bounds in; with no files the range printed runs from 1970 to now.
				DateTime minDate = DateTime.Now;
				DateTime maxDate = DateTime.Parse("1/1/1970");
				var seasons = new List<int>();
				int selCount = 0;
				var selDates = new List<DateTime>();
				var growers = new List<string>();

				foreach (LoupCardFile file in Files)
				{
					// A file with no parsed Date falls back to DefaultDate for the minimum and for
					// the selected-dates list.
					DateTime fixedDate = file.Date ?? file.DefaultDate;
					
					if (fixedDate < minDate)
					{
						minDate = fixedDate;
					}

					if (file.Date > maxDate)
					{
						maxDate = fixedDate;
					}

					if (file.Selected)
					{
						selCount++;
						selDates.Add(fixedDate);
					}

					if (file.Season != null)
					{
						// A season that does not parse gives 0 and is ignored, so "2021" and "21"
						// would count as two separate years.
						int yr = file.Season.TryParse(0);

						if (yr > 0 && !seasons.Contains(yr))
						{
							seasons.Add(yr);
						}
					}
				}

				sb.Append($"<p>{Files.Count} files logged between {minDate:MMM d, yyyy} and {maxDate:MMM d, yyyy}</p>");

				if (seasons.Count > 1)
				{
					sb.Append($"<p>Multiple years of data were found on the card:");
					sb.Append("<ul>");

					foreach (int year in seasons)
					{
						sb.Append($"<li>{year}</li>");
					}

					sb.Append("</ul></p>");
				}

				sb.Append($"<p>{selCount} of {Files.Count} files selected");

				if (growers.Count > 1)
				{
					sb.Append($"<p>This card contains the data for the growers listed below:");
					sb.Append("<ul>");

					foreach (string grower in growers)
					{
						sb.Append($"<li>{grower}</li>");
					}

					sb.Append("</ul></p>");
				}

				sb.Append($"<p>Individual file dates are listed below:");
				sb.Append("<ul>");

				foreach (var date in selDates)
				{
					sb.Append($"<li>{date:MMM d, yyyy  h:mm tt}</li>");
				}

				sb.Append("</ul>");
				sb.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
			}
			catch { }

			return sb.ToString();
		}

		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
		{
			var cb = new mpnCallbackForwarder(callback);
			mpnArchiveResult ret = new mpnArchiveResult(archive);
			ArchiveSetRow archiveSet = null;

			// The progress total counts every file, but only selected files advance it.
			cb.ShowProgress(0, Files.Count, "Copying files");

			foreach (var file in Files)
			{
				if (file.Selected)
				{                    
					string seassonFromFile = file.Season;
					string taskFromFile = file.Task;

					if (!cb.Increment())
					{
						break;
					}

					try
					{
						string filename = Path.GetFileName(file.FullPath);

						// With onlyNewData set, a file the archive already holds under this card
						// manager's key is skipped.
						if (!onlyNewData || !archive.HasFile(CardManager.Key, filename))
						{
							// Files are grouped into one archive set per task and season pair in
							// this run, so several files of the same pair share a set and a raw
							// folder.
							archiveSet = ret.ArchiveSets.FindLastByTaskNameAndSeason(taskFromFile,seassonFromFile);							

							if (archiveSet == null)
							{
								// Create a new archive set	
								archiveSet = CreateArchiveSet(archive, file, cropYear, taskFromFile, comment);
								ret.ArchiveSets.Add(archiveSet);
							}

							// Copy the file to the right subfolder
							string dstPath = archiveSet.RawFolder;

							Directory.CreateDirectory(dstPath);

							var dstFile = Path.Combine(dstPath, file.Name);

							// Overwrites a file of the same name already in the raw folder.
							File.Copy(file.FullPath, dstFile, true);

							// Integer division rounds the size down to whole kilobytes, so a
							// 1,500-byte file is recorded as 1.
							int fileSize = (int) (new FileInfo(file.FullPath).Length / 1024);
							archiveSet.AddFile(filename, fileSize);
						}
					}
					catch (Exception ex)
					{
						_logger.Error("Loup Archive: " + ex.Message);
					}
				}
			}

			cb.EndProgress();

			return ret;
		}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			// Process is the same as ProcessOneFileType, since this reader handles a single file
			// type.
			return ProcessOneFileType(callback);
		}

		/// <summary>
		/// Runs lazily as an iterator, so nothing is read and progress does not end until the
		/// caller enumerates the result.
		/// </summary>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
		{
			if (cb == null)
			{
				cb = new mpnCallbackForwarder(null);
			}

			var mpnFieldOps = new mpnFieldOps();
			// cnt ends as the last file that was read, or the first file in the list when none
			// was, and it is passed with the result.
			var cnt = Files.FirstOrDefault();
			var errors = new List<mpnFieldOpsCardFileReadError>();

			foreach (LoupCardFile file in Files)
			{
				if (!cb.Increment())
				{
					break;
				}

				if (GetShouldProcessFile(file))
				{
					cnt = file;

					try
					{
						// A single harvest field operation is made on the first file read, and
						// every later file adds to that same operation at index 0.
						if (mpnFieldOps.Count == 0)
						{
							var actH = new mpnFieldOpTask(mpnFCD.Harvesting, mpnTaskState.Logging, mpnTaskCategory.Actual,
								mpnTask.Harvest);
							var hvH = new mpnFieldOpRow(Guid.NewGuid(), "Harvest", actH) { Name = "Harvest", SrcName = "Harvest" };
							mpnFieldOps.Add(hvH);
						}

						file.ReadAsHarvest(cb, mpnFieldOps[0]);
					}
					catch (Exception ex)
					{
						// A failed file is recorded and the loop goes on, so one bad file does not
						// stop the others.
						errors.Add(new mpnFieldOpsCardFileReadError(ex));
						_logger.Error(ex.Message);
					}
				}
			}

			PostProcessOpRegions(mpnFieldOps);
			mpnHarvestFieldOpCleaner.FixHarvestFieldOps(mpnFieldOps);

			// A result is yielded only when some operation regions were produced or some file
			// failed; otherwise the sequence is empty.
			if (mpnFieldOps?.GetAllOpRegions()?.Count() > 0 || errors.Count > 0)
			{
				yield return new mpnFieldOpsCardFileReadResult(this, cnt, mpnFieldOps, errors);
			}

			cb.EndProgress();
			yield break;		
		}

		#endregion Private Methods
	}
}
