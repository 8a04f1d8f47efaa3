/*
 * Lists and processes the GSD logs on a card for one major task type, with derived classes
 * supplying the card file type. The constructor checks for any .gsd file under the base folder and
 * then runs a quick scan that stops early, which sets HasData. Files later triggers one full scan,
 * which is cached for the reader's lifetime. Both scans walk the client subfolders found by
 * GSDClients, open each pfdata folder as a GSD4 model, and keep only the card files whose task
 * matches TaskType. Summary, archive, processing and cleaning all work from that cached list, and
 * archiving also relies on the GSDClients instance from the latest scan for the card-level files
 * it copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using JohnDeere.EIC.Models.GSx.Enums;
using JohnDeere.EIC.Models.GSx.Import;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using JohnDeere.EIC.ModelsImpl.DataModels.GSY16;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;

using log4net;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public abstract class GSDBaseCardReader : mpnFieldOpsCardReader
	{
		internal const String SizePropertyName = "FileSize";
		internal const String SerialPropertyName = "Serial";
		internal const String MachinePropertyName = "Machine";

		internal const String SubFolderPropertyName = "SubFolder";

		private GSDClients _growers;
		private mpnCardFiles _files;

		private static readonly ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Host identifier handed to the GSD4 model factory on every scan.
		/// </summary>
		private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

		public override String TypeOfFieldOps
		{
			get{ return ""; }
		}

		protected GSDBaseCardReader(Guid key, String baseFolder, MajorTaskType taskType, GSDBaseCardManager manager, mpnCardOptions options)
			: base(key, baseFolder, manager, options)
		{
			TaskType = taskType;

			// HasData stays false when no .gsd file exists at any depth; otherwise it depends on
			// whether any stream matches TaskType.
			if (Directory.GetFiles(BaseFolder, "*.gsd", SearchOption.AllDirectories).GetLength(0) > 0)
			{
				// With breakOnAny set, each client folder contributes at most one file, which is
				// enough to answer Any().
				HasData = GetFileList(BaseFolder, true).Any();
			}
		}

		internal MajorTaskType TaskType { get; set; }

		///<summary>Creates the card file for a GSD stream found on the card.</summary>
		protected abstract GSDBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, GSDStream stream,
			string subFolder);

		/// <summary>
		/// Builds the full list on first access and caches it; when HasData is false it returns
		/// null.
		/// </summary>
		protected override mpnCardFiles FilesCore
		{
			get
			{
				if(_files == null && HasData)
					_files = GetFileList(BaseFolder, false);

				return _files;
			}
		}

		/// <summary>
		/// Declares the property columns the card files fill in, then loads files from each client
		/// subfolder; it also replaces _growers, which Archive reads later.
		/// </summary>
		private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
		{
			mpnCardFiles fileList = new mpnCardFiles();
			fileList.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.GrowerPropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FarmPropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FieldPropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof (string), 4, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.DatePropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(GSDBaseCardReader.SizePropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.CropPropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(GSDBaseCardReader.SerialPropertyName, typeof (string), 4, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(GSDBaseCardReader.MachinePropertyName, typeof (string), 25, 0);
			fileList.PropertyDefinitions.AddPropertyDefinition(GSDBaseCardReader.SubFolderPropertyName, typeof (string), 25, 0);

			_growers = new GSDClients(rootFolder);

			foreach (GSDClients.GSDClient client in _growers)
			{
				LoadFiles(fileList, rootFolder, client.SubFolder, breakOnAny);
			}

			return fileList;
		}

		/// <summary>
		/// Failures while opening a model or reading a single stream are swallowed so that one bad
		/// stream or folder does not stop the scan; only errors outside those blocks, such as path
		/// failures, are logged.
		/// </summary>
		private void LoadFiles(mpnCardFiles files, string rootFolder, String subFolder, bool breakOnAny)
		{
			try
			{
				// Logs live in rootFolder/subFolder/pfdata, and only .gsd files directly in that
				// folder count.
				String gsdFolder = Path.Combine(rootFolder, subFolder, "pfdata");
				if (Directory.Exists(gsdFolder))
			    {
			        if (Directory.GetFiles(gsdFolder, "*.gsd", SearchOption.TopDirectoryOnly).Length > 0)
			        {
			            try
			            {
			                // Load stream list
			            	var model = GSD4ModelFactory.Create(gsdFolder, _hostID, true, false);
			                var streams = model.CreateModel().GetStreams(TargetStreamType.GSY16);

			                if (streams != null)
			                {
			                    foreach (var gsxStream in streams)
			                    {
			                        try
			                        {
			                            // Cast stream to GSD stream
			                            var pdStream = gsxStream as GSDStream;
			                            if (pdStream != null)
			                            {
			                                var fi = new FileInfo(pdStream.FilePath);
											var fileKey = GetStandardFileKey(fi);

			                                var file = CreateCardFileCore(fileKey, fi, pdStream,subFolder);
			                                // Every matching stream still gets a card file built,
			                                // and its model imported, before the task check; files
			                                // of other task types are dropped.
			                                if (file.MajorTaskType == TaskType)
			                                {
			                                    files.Add(file);
			                                    // Returns only from this client's folder;
			                                    // GetFileList still moves on to the next client.
			                                    if (breakOnAny)
			                                        return; //Just add the first one (no need for more for the current page)
			                                }
			                            }
			                        }
			                        catch (Exception)
			                        {
			                        }
			                    }
			                }
			            }
			            catch (Exception)
			            {
			            }
			        }
			    }
			}
			catch (Exception ex)
			{
				_logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + ex.Message, default(mpnLogMsgType), ex);
			}
		}

		/// <summary>
		/// Builds an HTML summary; any exception while it runs is swallowed and the partial HTML
		/// built so far is returned.
		/// </summary>
		public override String GetSummary()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(String.Format(
				"<p><font size='3' face='verdana' color='green'><b>{0} Card Manager Summary</b></font></p><font size='2' face='verdana'>",
				Name));

			try
			{
				// first starts at the current time and last at 1970 so that any file narrows them;
				// with no files, the date range prints these start values unchanged.
				DateTime first = DateTime.Now;
				DateTime last = DateTime.Parse("1/1/1970");

				List<int> years = new List<int>();

				int selectedCount = 0;
				List<DateTime> dates = new List<DateTime>();
				List<string> growers = new List<string>();
				foreach (GSDBaseCardFile file in Files)
				{
					// Date never returns null for these files because it falls back to the file's
					// write time.
					DateTime fileTime = file.Date.Value;
					if (fileTime < first)
						first = fileTime;
					if (fileTime > last)
						last = fileTime;

					if (file.Selected)
					{
						selectedCount++;
						dates.Add(fileTime);
					}

					string grower = file.Grower != null ? file.Grower : String.Empty;
					if (!growers.Contains(grower))
						growers.Add(grower);

					if (file.Season != null)
					{
						// Non-numeric seasons parse to 0 and, like the "0" default, are left out
						// of the year list.
						var season = file.Season.TryParse<int>(0);
						if (season > 0 && !years.Contains(season))
							years.Add(season);
					}
				}

				sb.Append(String.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count,
					first, last));

				if (years.Count > 1)
				{
					sb.Append("<p>Multiple years of data were found on the card:");
					sb.Append("<ul>");
					foreach (var year in years)
					{
						sb.Append(String.Format("<li>{0}</li>", year));
					}
					sb.Append("</ul></p>");
				}

				sb.Append(String.Format("<p>{0} of {1} files selected", selectedCount, Files.Count));

				if (growers.Count > 1)
				{
					sb.Append(String.Format("<p>This card contains the data for the growers listed below:"));
					sb.Append("<ul>");
					foreach (var growerName in growers)
					{
						sb.Append(String.Format("<li>{0}</li>", growerName));
					}
					sb.Append("</ul></p>");
				}

				sb.Append("<p>Individual file dates are listed below:");
				sb.Append("<ul>");
				foreach (DateTime d in dates)
				{
					sb.Append(String.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", d));
				}
				sb.Append("</ul>");
				sb.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
			}
			catch
			{ }

			return sb.ToString();
		}

		/// <summary>
		/// Copies each selected file into an archive set keyed by task and season. Each used set
		/// then gets the pfSetup and pfDoc folders of every client subfolder touched, plus the
		/// card's GSX files.
		/// </summary>
		public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, Boolean onlyNewData,
			String comment, int? cropYear, bool disableSplitting = false)
		{
			mpnCallbackForwarder forwarder = new mpnCallbackForwarder(callback);

			mpnArchiveResult result = new mpnArchiveResult(archive);
			ArchiveDataSet.ArchiveSetRow archiveSet = null;
			List<String> subFolders = new List<string>();
			List<ArchiveDataSet.ArchiveSetRow> usedSets = new List<ArchiveDataSet.ArchiveSetRow>();
			forwarder.ShowProgress(0, Files.Count, "Copying GSD files");

			foreach (var f in Files)
			{
				if (f.Selected)
				{
					var season = f.Season;
					var task = f.Task;

					// Stops the whole copy loop when the callback reports cancellation; sets
					// filled so far still get their supporting folders.
					if (!forwarder.Increment())
						break;

					try
					{
						String fileName = Path.GetFileName(f.FullPath);

						// With onlyNewData, a file whose name the archive already holds under this
						// card manager's key is skipped.
						if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
						{
							//Find or create the archive set and save the selected files
							archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(task, season);
							if (archiveSet == null)
							{
								archiveSet = CreateArchiveSet(archive, f, cropYear, task, comment);
								result.ArchiveSets.Add(archiveSet);
							}

							var subFolder = (f as GSDBaseCardFile).SubFolder;
							var folder = Path.Combine(archiveSet.RawFolder, subFolder, "pfdata");
							Directory.CreateDirectory(folder);

							var destPath = Path.Combine(folder, fileName);
							// Overwrites any existing copy at the destination.
							File.Copy(f.FullPath, destPath, true);

							if (!subFolders.Contains(subFolder))
								subFolders.Add(subFolder);

							if (!usedSets.Contains(archiveSet))
								usedSets.Add(archiveSet);

							// The size here truncates to whole kilobytes (1536 bytes gives 1),
							// unlike the rounded FileSize property.
							int sizeKb = (int)(new FileInfo(f.FullPath).Length / 1024L);
							archiveSet.AddFile(fileName, sizeKb);
						}
					}
					catch (Exception e)
					{
						_logger.Error("GSD Archive: " + e.Message);
						// The warning is attached only when some set is held in archiveSet;
						// otherwise the failure is only logged.
						if (archiveSet != null)
						{
							result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{f.Name} could not be archived: {e.Message}", "");
						}
					}
				}
			}

			forwarder.EndProgress();

			// Every used set receives the folders of all subfolders collected above, not only
			// those of its own files.
			foreach (var usedSet in usedSets)
			{
				archiveSet = usedSet;
				try
				{
					//Copy the stuff in the subfolders...
					foreach (var subFolder in subFolders)
					{
						String setupFolder = Path.Combine(Path.Combine(BaseFolder, subFolder), "pfSetup");
						if (Directory.Exists(setupFolder))
						{
							mpnDirectory.CopyDirectory(setupFolder, Path.Combine(Path.Combine(archiveSet.RawFolder, subFolder), "pfSetup"));
						}

						String docFolder = Path.Combine(Path.Combine(BaseFolder, subFolder), "pfDoc");
						if (Directory.Exists(docFolder))
						{
							mpnDirectory.CopyDirectory(docFolder, Path.Combine(Path.Combine(archiveSet.RawFolder, subFolder), "pfDoc"));
						}
					}

					// These copies pass no overwrite flag, so an existing file of that name in the
					// raw folder throws; the catch below logs and rethrows it, which ends the
					// archive.
					if (File.Exists(_growers.Gsx5File))
					{
						File.Copy(_growers.Gsx5File, Path.Combine(archiveSet.RawFolder, Path.GetFileName(_growers.Gsx5File)));
					}

					if (File.Exists(_growers.Gsx3File))
					{
						File.Copy(_growers.Gsx3File, Path.Combine(archiveSet.RawFolder, Path.GetFileName(_growers.Gsx3File)));
					}

				}
				catch (Exception ex)
				{
					_logger.Error(ex.Message);
					throw;
				}
			}
			return result;
		}

		public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
		{
			return ProcessOneFileType(callback);
		}

		//Process just picked files from at least one of the GSD Task Types: Application, or GrainHarvest
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
		{
			mpnFieldOps fieldOps = new mpnFieldOps();

			int progress = 0;
			// Ends up holding the last file actually processed, or the first listed file if none
			// was processed; it is passed to the result.
			mpnCardFile firstFile = Files.FirstOrDefault();

			List<mpnFieldOpsCardFileReadError> errors = new List<mpnFieldOpsCardFileReadError>();
			foreach (GSDBaseCardFile file in Files)
			{
		       progress++;
		       // A null callback is replaced by a forwarder wrapping null so that Increment and
		       // EndProgress can still be called.
		       if (cb == null)
		       {
		           cb = new mpnCallbackForwarder(null);
		       }
		       if (!cb.Increment())
		       {
		           break;
		       }
		        if(GetShouldProcessFile(file))
		        {
		            firstFile = file;
					try
					{
						String taskName = String.Empty;
						mpnFieldOpRow fieldOpRow = null;
						mpnFieldOpTask fieldOpTask = null;
						switch (TaskType)
						{
							case MajorTaskType.Application:
								taskName = file.Task;
								fieldOpTask = new mpnFieldOpTask(mpnFCD.Field, mpnTaskState.Completed, mpnTaskCategory.Application,
									mpnTask.Unspecified);

								// All application files feed one row because the lookup matches on
								// the task value; the row takes its name from the first file that
								// creates it.
								fieldOpRow = fieldOps.FirstOrDefault(item => item.FieldOpTask.Equals(fieldOpTask));
								if (fieldOpRow == null)
								{
									fieldOpRow = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask)
									{
										Name = taskName,
										SrcName = taskName
									};
									fieldOps.Add(fieldOpRow);
								}

								(file as GSDApplication.GSDAppliedCardFile).ReadAsApplied(cb, progress, fieldOpRow);

								break;
							case MajorTaskType.GrainHarvest:
								taskName = "Harvest";
								fieldOpTask = new mpnFieldOpTask(mpnFCD.Field, mpnTaskState.Completed, mpnTaskCategory.HarvestRApp,
									mpnTask.WheatHarvest);

								// Harvest files likewise merge into one row named "Harvest".
								fieldOpRow = fieldOps.FirstOrDefault(item => item.FieldOpTask.Equals(fieldOpTask));
								if (fieldOpRow == null)
								{
									fieldOpRow = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask)
									{
										Name = taskName,
										SrcName = taskName
									};
									fieldOps.Add(fieldOpRow);
								}

								(file as GSDGrainHarvest.GSDGrainCardFile).ReadAsHarvest(cb, progress, fieldOpRow);

								break;
						}
					}

					catch (Exception ex)
					{
						// A failing file is recorded as an error, and processing moves on to the
						// next file.
						errors.Add(new mpnFieldOpsCardFileReadError(ex, null));
						_logger.Error(ex.Message);
					}
		        }
			}

			PostProcessOpRegions(fieldOps);

			mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
			
			// Yields at most one result, and only when some op region was read or some file
			// failed.
			if (fieldOps?.GetAllOpRegions()?.Count() > 0 || errors.Count > 0)
		    {
		        var result = new mpnFieldOpsCardFileReadResult(this, firstFile, fieldOps, errors);
		        yield return result;
		    }

		    cb.EndProgress();
		}	
		
		/// <summary>
		/// Deletes each listed .gsd file together with its .fdd and .fdr files of the same name;
		/// per-file failures are logged, and the method still returns true.
		/// </summary>
		public virtual Boolean Clean()
		{
			foreach (GSDBaseCardFile file in Files)
			{
				try
				{
					File.Delete(file.FullPath);
					File.Delete(Path.ChangeExtension(file.FullPath, ".fdd"));
					String fdr = Path.ChangeExtension(file.FullPath, ".fdr");

					if (File.Exists(fdr))
						File.Delete(fdr);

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
