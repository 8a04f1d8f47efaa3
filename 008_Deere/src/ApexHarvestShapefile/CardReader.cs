/*
 * Finds Apex harvest shapefiles under a base folder and drives their reading, archiving, summary
 * and deletion. The constructor runs a quick scan that stops at the first acceptable file, to set
 * HasData. FilesCore builds the full list lazily with the same GetFileList test and caches it.
 * ProcessOneFileType feeds every selected file into one shared harvest field operation through
 * CardFile.ReadAsHarvest, then post-processes and cleans it into a single read result. Archive and
 * Clean act on each .shp together with its .shx, .dbf, .txt and optional .prj companions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;


namespace TorraNor.LandeFen.CardManagers.Deere.ApexHarvestShapefile
{
	/// <summary>
	/// Card Reader class for the Apex Harvest Shapefile.
	/// </summary>
	internal class CardReader : mpnFieldOpsCardReader
	{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private mpnCardFiles _files;

		internal const string FileSizePropertyName = "Size";
		internal const string HarvestTaskName = "Harvest";

		private static readonly Guid _key = new Guid("f81f27a0-b734-43bc-9e6e-eaf72d0d82a2");

		/// <summary>
		/// Constructor
		/// </summary>
		internal CardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
		{
			// The .shp enumeration is a cheap precheck; when no shapefile exists at all, HasData
			// is not set here.
			var shapeFiles = EnumerateValidFiles(BaseFolder, "*.shp", System.IO.SearchOption.AllDirectories);

			if (shapeFiles.Any())
			{
				// breakOnAny stops after the first file that passes, so this scan builds at most
				// one CardFile.
				HasData = GetFileList(BaseFolder, true).Any();
			}
		}


		public override string TypeOfFieldOps => "";

		/// <summary>
		/// Reads the available instrumentation files.
		/// </summary>
		/// <value>
		/// The Apex files.
		/// </value>
		protected override mpnCardFiles FilesCore
		{
			get
			{
				// The list is built once and cached; while HasData is false it stays null.
				if (_files == null && HasData)
				{
					_files = GetFileList(BaseFolder, false);
				}

				return _files;
			}
		}



		/// <summary>
		/// Reads the available map files.
		/// </summary>
		/// <returns></returns>
		private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
		{
			// A .shp is accepted only when all of these hold: its .txt exists and its .shx and
			// .dbf are present; the .txt mentions Apex, Deere or "Descriptions and Units" and also
			// contains "Yield"; and the first record exists and has the Distance, Width, HarvestM
			// and YieldWet attributes. Files failing any other check are skipped, but the marker
			// check behaves differently, as noted below.
			mpnCardFiles files = new mpnCardFiles();

			try
			{
				files.PropertyDefinitions.AddPropertyDefinition(FileSizePropertyName, typeof(string), 25);

				//Anywhere with .shp in the file name (most specific case)
				// It is possible to get shapefiles that don't have corresponding text files
				// just ignore them

				if (Directory.Exists(BaseFolder))
				{
					foreach (var filePathName in EnumerateValidFiles(rootFolder, "*.shp", System.IO.SearchOption.AllDirectories))
					{
						var fileInfo = new FileInfo(filePathName);
						var textPath = Path.ChangeExtension(fileInfo.FullName, ".txt");

						if (File.Exists(textPath))
						{
							if (!IsShapefileComplete(filePathName))
							{
								_logger.Warn("Shapefile " + filePathName + " is incomplete, missing either the .shx or .dbf file");
								continue;
							}

							bool printRate = false;
							bool isApexShapefile = false;

							foreach (var line in File.ReadAllLines(textPath))
							{
								if (line.IndexOf("Apex") >= 0 || line.IndexOf("Deere") >= 0 || line.IndexOf("Descriptions and Units") >= 0)
								{
									isApexShapefile = true;
									break;
								}
							}

							// A .txt without any of the three markers returns the list at once, so
							// later shapefiles in the enumeration are never examined.
							if (!isApexShapefile)
							{
								//don't look further -- abort early
								return files;
							}

							// This is a second pass over the same lines; "Yield" anywhere in the
							// header text is enough.
							foreach (var line in File.ReadAllLines(textPath))
							{
								if (line.IndexOf("Yield") >= 0)
								{
									printRate = true;
									break;
								}
							}

							List<string> mandatoryAttributeFields = new List<string>() { "Distance", "Width", "HarvestM", "YieldWet" };
							bool allFieldsExist = true;

							var option = new mpnShapefileReader.Options();
							option.MaxRows = 1;

							//read the first shapefile record
							using (mpnShapefileReader reader = new mpnShapefileReader(filePathName, option))
							{
								// Skipping empty shapefiles here is what lets the CardFile
								// constructor index the first record.
								if (!reader.FeatureSet.Any())
								{
									_logger.Warn("Shapefile has no features: " + filePathName);
									//let's not even let this envelope through to the screen
									continue;
								}

								foreach (var mandatoryAttributeField in mandatoryAttributeFields)
								{
									if (!reader.FeatureSet.Attributes.Contains(mandatoryAttributeField))
									{
										allFieldsExist = false;
										break;
									}
								}
							}

							if (allFieldsExist)
							{
								if (printRate)
								{
									var key = GetStandardFileKey(fileInfo);
									files.Add(new CardFile(key, fileInfo, this));
									if (breakOnAny)
									{
										return files;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the scan with whatever was collected so far, so the caller
				// sees a shorter list or HasData false.
				_logger.Error("Error Getting File List: " + ex.Message, ex);
			}

			return files;
		}

		/// <summary>
		/// Processes the card files into field ops.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <returns>
		/// The read results for the processed files.
		/// </returns>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			return ProcessOneFileType(callback);
		}

		/// <summary>
		/// Builds an HTML summary of file dates, seasons and selection. earliest starts at the
		/// current time and latest at 1970, so the first file replaces each of them; with no files,
		/// those start values are what is printed. Any exception is swallowed and the partly built
		/// HTML is returned.
		/// </summary>
		public override string GetSummary()
		{
			StringBuilder summary = new StringBuilder();
			summary.Append("<p><font size='3' face='verdana' color='green'><b>Apex Harvest Shapefile Card Manager Summary</b></font></p>" +
				"<font size='2' face='verdana'>");

			try
			{
				DateTime earliest = DateTime.Now;
				DateTime latest = DateTime.Parse("1/1/1970");
				List<int> seasons = new List<int>();
				int selectedFiles = 0;
				int unselectedFiles = 0;
				List<DateTime> selFileDates = new List<DateTime>();
				List<DateTime> unselFileDates = new List<DateTime>();

				foreach (CardFile file in Files)
				{
					FileInfo info = new FileInfo(file.FullPath);
					if (info.LastWriteTime < earliest)
						earliest = info.LastWriteTime;

					if (info.LastWriteTime > latest)
						latest = info.LastWriteTime;

					if (file.Selected)
					{
						selectedFiles++;
						selFileDates.Add(info.LastWriteTime);
					}
					else
					{
						unselectedFiles++;
						unselFileDates.Add(info.LastWriteTime);
					}

					if (file.Season != null)
					{
						// Only positive, distinct seasons count, and the year list appears only
						// when more than one is found.
						int season = file.Season.TryParse(0);
						if (season > 0 && !seasons.Contains(season))
							seasons.Add(season);
					}
				}

				summary.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>",
					Files.Count, earliest, latest));

				if (seasons.Count > 1)
				{
					summary.Append("<p>Multiple years of data were found on the card:");
					summary.Append("<ul>");
					foreach (int season in seasons)
					{
						summary.Append(string.Format("<li>{0}</li>", season));
					}
					summary.Append("</ul></p>");
				}

				summary.Append(string.Format("<p>{0} of {1} files selected:", selectedFiles, Files.Count));
				summary.Append("<ul>");

				foreach (DateTime sfile in selFileDates)
				{
					summary.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", sfile));
				}

				summary.Append("</ul>");

				if (unselectedFiles > 0)
				{
					summary.Append(string.Format("<p>{0} of {1} files not selected. These " +
						"files will not be processed:</p>", unselectedFiles, Files.Count));
					summary.Append("<ul>");
					foreach (DateTime ufile in unselFileDates)
					{
						summary.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", ufile));
					}
					summary.Append("</ul>");
				}

				summary.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
			}
			catch
			{
			}

			return summary.ToString();
		}

		/// <summary>
		/// Archives the specified data set to a new archive.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="archive">The archive.</param>
		/// <param name="onlyNewData">if set to <c>true</c> [only new data].</param>
		/// <param name="comment">The comment.</param>
		/// <param name="cropYear">The crop year.</param>
		/// <param name="disableSplitting">if set to <c>true</c> [disable splitting].</param>
		/// <returns>mpnArchiveResult.</returns>
		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData,
			string comment, int? cropYear, bool disableSplitting = false)
		{
			// Progress runs over all files. A false Increment stops the copying, and the result
			// holds what was archived so far.
			var cb = new mpnCallbackForwarder(callback);
			cb.ShowProgress(0, Files.Count, "Copying log files");

			var result = new mpnArchiveResult(archive);
			ArchiveDataSet.ArchiveSetRow archiveSet = null;

			foreach (var file in Files)
			{
				if (!cb.Increment()) break;

				try
				{
					var fileName = Path.GetFileNameWithoutExtension(file.FullPath).Replace("'", ""); //apostrophies are not good in filenames or directories for landefen
					// The apostrophe-free name serves both as the archive key checked here and as
					// the base name of the copied files.
					if (onlyNewData && archive.HasFile(CardManager.Key, fileName)) continue;

					// Only one archive set is created, from the first file not skipped, and every
					// later file goes into its raw folder.
					if (archiveSet == null)
					{
						archiveSet = CreateArchiveSet(archive, file, cropYear, HarvestTaskName, comment);
						result.ArchiveSets.Add(archiveSet);
					}

					//save raw files
					var folder = archiveSet.RawFolder;
					Directory.CreateDirectory(folder);

					var src = file.FullPath;

					var dst = Path.Combine(folder, fileName);
					// The .shx, .dbf and .txt are copied unconditionally. If one is missing, the
					// copy throws, the file is logged and not added, and any copies already made
					// for it remain.
					File.Copy(src, dst + ".shp", true);
					File.Copy(Path.ChangeExtension(src, ".shx"), dst + ".shx", true);
					File.Copy(Path.ChangeExtension(src, ".dbf"), dst + ".dbf", true);
					File.Copy(Path.ChangeExtension(src, ".txt"), dst + ".txt", true);

					var srcPrj = Path.ChangeExtension(src, ".prj");
					if (File.Exists(srcPrj))
						File.Copy(srcPrj, dst + ".prj", true);

					// The recorded size is the .shp length in whole KB.
					int fileSize = (int)(new FileInfo(file.FullPath).Length / 1024);

					archiveSet.AddFile(fileName, fileSize);

				}
				catch (Exception ex)
				{
					_logger.Error(ex.GetMessage(), ex);
				}
			}

			cb.EndProgress();
			return result;
		}

		/// <summary>
		/// This is an iterator, so nothing runs until the result is enumerated. All selected files
		/// share the one field op row created for the first processed file, so regions from every
		/// file end up in one operation. A failure inside ReadAsHarvest only returns false; only
		/// exceptions escaping it are collected as errors.
		/// </summary>
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback callback)
		{
			var clusterhelpers = new mpnFieldOps();
			var group = new mpnCallbackForwarder(callback);

			var totalCnt = 0;
			var firstFile = Files.FirstOrDefault();
			var outputFiles = new List<mpnFieldOpsCardFileReadError>();

			foreach (CardFile file in Files)
			{
				totalCnt++;
				if (!group.Increment()) break;

				if (!GetShouldProcessFile(file)) continue;

				// The result reports the last processed file, or the first file in the list when
				// none was processed.
				firstFile = file;

                try
				{
					if (clusterhelpers.Count == 0)
					{
						var fieldOpTask = new mpnFieldOpTask(mpnFCD.ADAPT, mpnTaskState.Completed, mpnTaskCategory.Field, mpnTask.Harvesting);
						var clusterhelper = new mpnFieldOpRow(Guid.NewGuid(), HarvestTaskName, fieldOpTask);
						clusterhelper.Name = HarvestTaskName;
						clusterhelper.SrcName = HarvestTaskName;
						clusterhelpers.Add(clusterhelper);
					}

					file.ReadAsHarvest(group, clusterhelpers[0]);
				}
				catch (Exception ex)
				{
					outputFiles.Add(new mpnFieldOpsCardFileReadError(ex, null));
					_logger.Error(ex.Message);
				}
			}

			PostProcessOpRegions(clusterhelpers);

			mpnHarvestFieldOpCleaner.FixHarvestFieldOps(clusterhelpers);

			// A result is yielded only when some region or error exists; otherwise the sequence is
			// empty.
			if (clusterhelpers.GetAllOpRegions().Any() || outputFiles.Any())
			{
				yield return new mpnFieldOpsCardFileReadResult(
					this, firstFile, clusterhelpers, outputFiles);
			}

			group.EndProgress();
		}

		/// <summary>
		/// Deletes each file and its four companions. File.Delete does not throw for a missing
		/// file, so an absent .prj is fine, and other failures are logged per file. The method
		/// returns true in every case.
		/// </summary>
		internal bool Clean()
		{
			foreach (var file in Files)
			{
				try
				{
					var fullName = file.FullPath;

					File.Delete(fullName);
					File.Delete(Path.ChangeExtension(fullName, ".shx"));
					File.Delete(Path.ChangeExtension(fullName, ".dbf"));
					File.Delete(Path.ChangeExtension(fullName, ".txt"));
					File.Delete(Path.ChangeExtension(fullName, ".prj"));
				}
				catch (Exception ex)
				{
					_logger.Error("Clean", ex);
				}
			}

			return true;
		}
	}
}
