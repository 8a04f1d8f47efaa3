/*
 * Finds application files under a base folder and turns them into card files, archives, summaries
 * and field-operation rows. A COM driver and device, both created from ProgIDs, read the files.
 * GetFileList and ProcessOneFileType create this pair on first need and then share it. The
 * constructor decides HasData with a short scan that stops early. FilesCore then builds the full
 * list once and caches it. Archive, GetSummary and ProcessOneFileType all work from that cached
 * list. ProcessOneFileType has two passes: it exports each selected file to a temporary summary,
 * then imports those summaries into rows grouped by task name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;
using TorraNor.GIS;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using log4net;


namespace TorraNor.LandeFen.CardManagers.AgLeader
{
   public class ILFApplicationCardReader : mpnFieldOpsCardReader
   {
      #region Private Fields

      private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
      private static readonly Guid _key = new Guid("e433042b-bcee-4655-bef5-3de09e25100a");
      /// <summary>
      /// These keys name the columns that GetFileList defines. They also name the values stored on
      /// each card file, so the two uses must match.
      /// </summary>
      internal const string SizePropertyName = "Size";
      internal const string SerialPropertyName = "SerialNumber";
      internal const string VersionPropertyName = "Version";
      internal const string RecordsPropertyName = "Records";
      internal const string TypePropertyName = "Type";
      internal const string InternalIDPropertyName = "InternalID";
      internal const string CardIDPropertyName = "CardID";
      /// <summary>
      /// The device and driver are created lazily and shared by GetFileList and ProcessOneFileType.
      /// ProcessOneFileType sets the device to null after reading, so the next use creates a new
      /// one.
      /// </summary>
      private IfoDevice _device;
      private IfoFODD _fodd;
      private readonly string _foddProgID = "ilfFOD.ilfApplicationReader";
      /// <summary>
      /// Holds the full file list after FilesCore first builds it. It stays null while HasData is
      /// false.
      /// </summary>
      private mpnCardFiles _files;

      #endregion Private Fields

      #region Public Properties

      public override string TypeOfFieldOps => "";

      #endregion Public Properties

      #region Public Constructors

      public ILFApplicationCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
      {
         // HasData is set only if some .ilf file exists and the early-stopping scan adds at least
         // one file whose task is not harvest. Otherwise it keeps its default.
         if (EnumerateValidFiles(baseFolder, "*.ilf", SearchOption.AllDirectories).Any())
         {
            HasData = GetFileList(BaseFolder, true).Any(); 
         }
      }
      #endregion Public Constructors

      #region Protected Properties

      protected override mpnCardFiles FilesCore
      {
         get
         {
            // The list is built once and then reused. Changes on disk after that are not picked
            // up. When HasData is false this returns null.
            if (_files == null)
               if (HasData)
               {
                  _files = GetFileList(BaseFolder, false);
               }

            return _files;
         }
      }


      #endregion Protected Properties

      #region Private Methods

      /// <summary>
      /// Builds a card file for every file the device reports that is not a harvest file, across
      /// all folders that hold .ilf files. When breakOnAny is true, it adds at most one file per
      /// folder, which is enough to answer the HasData question cheaply. Any exception is logged
      /// and the files collected so far are returned, so a failure gives a partial or empty list
      /// rather than an error.
      /// </summary>
      private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
      {
         var files = new mpnCardFiles();
         // The definitions act as a filter as well as columns: only device properties whose key is
         // defined here get copied onto a card file.
         files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof(string),mpnCardFilePropertyDefinition.PropCategory.Field);
         files.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string),mpnCardFilePropertyDefinition.PropCategory.Field);
         files.PropertyDefinitions.AddPropertyDefinition(RecordsPropertyName, typeof(string),mpnCardFilePropertyDefinition.PropCategory.Field);
         files.PropertyDefinitions.AddPropertyDefinition(TypePropertyName, typeof(string));
         files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string));
         files.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string));
         files.PropertyDefinitions.AddPropertyDefinition(InternalIDPropertyName, typeof(string));
         files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.DatePropertyName, typeof(string));
         files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string));
         try
         {
            if (Directory.Exists(baseFolder))
            {
               var cardLocations = GetCardLocations(baseFolder);
               foreach (var location in cardLocations)
               {
                  if (_fodd == null)
                  {
                     _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
                     if (_fodd == null)
                     {
                        throw new ApplicationException("Unable to load AgLeader FODD");
                     }
                  }

                  if (_device == null)
                  {
                     _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
                  }

                  if (_device == null)
                  {
                     throw new ApplicationException("Unable to load FODM Device");
                  }

                  // The driver is reloaded and the folder reset for each location, so a single
                  // device instance can enumerate each folder in turn.
                  _device.LoadDriver(_fodd);
                  _device.Folder = location;

                  foreach (IfoFile file in _device.Files)
                  {
                     var task = file.Properties["Task"]?.Value ?? string.Empty;
                     // The match is case-insensitive and looks for "harvest" anywhere in the text.
                     // A file with no Task property reads as empty and is kept.
                     if (!task.ToLower().Contains("harvest"))
                     {
                        var fi = new FileInfo(file.FullPath);
                        var cardFile = new ILFApplicationCardFile(file.Key, fi, this);
                        cardFile.Season = file.Properties["Season"].Value;
                        // Falls back to the file's last write time when the Date property is
                        // missing or does not parse.
                        cardFile.Date = (file.Properties["Date"] != null && DateTime.TryParse(file.Properties["Date"].Value, out DateTime parsedDate)) ? parsedDate : fi.LastWriteTime;
                        cardFile.Task = file.Properties["Task"] != null ? file.Properties["Task"].Value : string.Empty;
                        foreach (IfoProperty property in file.Properties)
                        {
                           if (files.PropertyDefinitions.Contains(property.Key))
                           {
                              cardFile.Properties[property.Key] = property.Value;
                           }
                        }
                        files.Add(cardFile);

                        if (breakOnAny)
                        {
                           break;
                        }
                     }
                  }
               }
            }

         }
         catch (Exception e)
         {
            _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + e.Message, default(mpnLogMsgType), e);
         }

         return files;
      }

      /// <summary>
      /// Groups the selected files by card ID, meaning their folder. For each card it writes the
      /// file count, the date range, the distinct dates and the crop years. Crop years are seasons
      /// that parse to positive integers, so the default "0" is left out. Cards are chosen from
      /// selected files only, but the per-card counts and dates cover every file in that card. For
      /// example, 3 files with 2 selected gives "2 of 3 files selected". Missing dates use
      /// DefaultDate. Any exception is swallowed and whatever text was built so far is returned.
      /// </summary>
      public override string GetSummary()
      {
         var sb = new StringBuilder();
         try
         {
            sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));
            var cardIDs = Files.Where(c => c.Selected).Select(c => c.CardID).Distinct();
            sb.Append(mpnCardSummaryFormatter.FormatCardCount(cardIDs.Count()));

            foreach (var card in cardIDs)
            {
               sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));
               var files = Files.Where(c => c.CardID == card).Cast<ILFApplicationCardFile>();
               var selected = files.Where(c => c.Selected).Count();
               DateTime minDate = DateTime.Now;
               DateTime maxDate = DateTime.Parse("1/1/1970");
               minDate = files.Min(c => c.Date ?? c.DefaultDate);
               maxDate = files.Max(c => c.Date ?? c.DefaultDate);
               var dates = files.OrderBy(c => c.Date).Select(c => c.Date ?? c.DefaultDate).Distinct();
               IEnumerable<string> growers =  new List<string>();
               var cropYears = files.Where(c => c.Season?.TryParse<int>() > 0)
                  .Select(c => c.Season.TryParse<int>().Value)
                  .Distinct();
               sb.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
               sb.Append(mpnCardSummaryFormatter.FormatCropYears(cropYears));
               sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(files.Count(), minDate, maxDate));
               sb.Append(mpnCardSummaryFormatter.FormatLine($"{selected} of {files.Count()} files selected"));
               sb.Append(mpnCardSummaryFormatter.FormatDates(dates));
            }
            sb.Append(mpnCardSummaryFormatter.FormatTrademark());

         }
         catch
         {
            // ignored
         }
         return sb.ToString();
      }

      /// <summary>
      /// Copies selected files into archive sets, grouped first by card and then by task name and
      /// season. onlyNewData skips files whose name is already in the archive for this manager's
      /// key. Errors on a single file are logged, and added as a warning when an archive set
      /// exists. An outer error ends the run but still returns the sets added so far. Progress
      /// always ends in the finally block.
      /// </summary>
      public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
      {
         var forwarder = new mpnCallbackForwarder(callback);
         var archiveResult = new mpnArchiveResult(archive);

         var localIndex = 0;
         var skippedFilesWithoutRecords = 0;
         forwarder.ShowProgress(0, Files.Count, "Copying files");
         try
         {
            // Sets are searched per card, so two cards with the same task and season still get
            // separate archive sets.
            var cardIDs = Files.Select(c => c.CardID).Distinct();
            foreach (var card in cardIDs)
            {
               var cardFiles = Files.Where(c => c.CardID == card);
               ArchiveDataSet.ArchiveSetRow archiveSet = null;
               var archiveSets = new mpnArchiveSetList();
               foreach (var file in cardFiles.Where(f => f.Selected))
               {
                  localIndex++;
                  var season = file.Season;
                  var taskName = file.Task;
                  var recordsProperty = file.Properties[RecordsPropertyName];
                  // A file whose Records value is "0" is deselected and skipped. localIndex is
                  // stepped back so it counts only files that will be processed. Both counters run
                  // across all cards. The warning is attached only when a new archive set is
                  // created after at least one skip.
                  if (recordsProperty != null && recordsProperty.ToString().Equals("0", StringComparison.OrdinalIgnoreCase))
                  {
                     skippedFilesWithoutRecords++;
                     localIndex--;
                     file.Selected = false;
                     continue;
                  }

                  // A false result stops the remaining files of this card only. The loop over
                  // cards carries on.
                  if (!forwarder.Increment()) break;

                  try
                  {
                     var fileName = Path.GetFileName(file.FullPath);
                     if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
                     {

                        // Consecutive files with the same task name and season share one archive
                        // set, and each set gets its own raw folder.
                        archiveSet = archiveSets.FindLastByTaskNameAndSeason(taskName, season);
                        if (archiveSet == null)
                        {
                           archiveSet = CreateArchiveSet(archive, file, cropYear, taskName, comment);
                           archiveSets.Add(archiveSet);

                           if (skippedFilesWithoutRecords > 0)
                           {
                              var message = $"{skippedFilesWithoutRecords} selected files contained no GPS acres" +
                                           " and will not be archived or processed. " +
                                           $"The remaining {localIndex} selected files will be processed.";
                              archiveResult.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey , "" , ArchiveDataSet.MessageType.Warning, message);
                           }

                        }
                        var folder = archiveSet.RawFolder;
                        Directory.CreateDirectory(folder);
                        var destination = Path.Combine(folder, file.Name);
                        // Overwrites any file already at the destination, so a repeated archive
                        // replaces earlier copies.
                        File.Copy(file.FullPath, destination, true);

                        // Size here is truncated to whole kilobytes. The card file rounds instead,
                        // so 1536 bytes is recorded as 1 here but shown as 2 KB.
                        var size = (int)(new FileInfo(file.FullPath).Length / 1024);
                        archiveSet.AddFile(fileName, size);
                     }

                  }
                  catch (Exception ex)
                  {
                     _logger.Error("ILF Application Archive: " + ex.Message);
                     if (archiveSet != null)
                     {
                        archiveResult.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {ex.Message}");
                     }
                  }
               }

               archiveResult.ArchiveSets.AddRange(archiveSets);
            }
         }
         catch (Exception ex)
         {
            _logger.Error("ILF Application Archive: ",ex);
         }
         finally
         {
            forwarder.EndProgress();
         }
         return archiveResult;
      }


      public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
      {
         return ProcessOneFileType(callback);
      }


      /// <summary>
      /// Returns each distinct folder that holds at least one .ilf file, searching the whole tree
      /// under rootFolder. On error it logs and returns the list as it stands.
      /// </summary>
      protected override IEnumerable<string> GetCardLocations(string rootFolder)
      {
         var found = new List<string>();
         try
         {
            var files = EnumerateValidFiles(rootFolder, "*.ilf", SearchOption.AllDirectories);
            found.AddRange(files.Select(c=> new FileInfo(c).Directory.FullName).Distinct());

         }
         catch (Exception ex)
         {
            _logger.Error("Error attempting to process folder: " + rootFolder, ex);
         }
         return found;
      }

      /// <summary>
      /// This is an iterator, so none of this work runs until the caller enumerates the result. It
      /// yields at most one result, holding every row found. Each selected file is read on its own
      /// through the device and exported to a temporary summary file. The second pass imports each
      /// temporary file, deletes it, and merges its regions into rows keyed by task name.
      /// </summary>
      public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
      {
         var opRows = new mpnFieldOps();

         if (_fodd == null)
         {
            _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
         }

         if (_device == null)
         {
            _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
         }

         // A null callback is replaced so the EndProgress call at the end always has an object to
         // call.
         if (cb == null)
         {
            cb = new mpnCallbackForwarder(null);
         }

         // Starts as the first card file. The import loop later reassigns it to each processed
         // file, so the result refers to the last one imported.
         var file = Files.FirstOrDefault();
         var errors = new List<mpnFieldOpsCardFileReadError>();
         if (Files.Count > 0)
         {
            try
            {

               _device.LoadDriver(_fodd);
               _device.Folder = BaseFolder;

               var selectedFileKeys = new HashSet<string>();
               var outputFileNames = new HashSet<string>();
               var tasknames = new Dictionary<string,string>();
               var fileKeymap = new Dictionary<string,string>();

               foreach (var cardFile in Files)
               {
                  if (GetShouldProcessFile(cardFile))
                  {
                     selectedFileKeys.Add(cardFile.Key);
                  }
               }

               foreach (var fodmFileKey in selectedFileKeys)
               {
                  _device.Folder = Path.GetDirectoryName(Files.First(f => f.Key == fodmFileKey).FullPath);
                  foreach (IfoFile fodmFile in _device.Files)
                  {
                     // Selects only the current file, so ReadFiles returns one summary per card
                     // file. That keeps the temporary file mapped to exactly one key.
                     fodmFile.Selected = fodmFile.Key.Equals(fodmFileKey);
                  }

                  var fodmSummary = _device.ReadFiles();
                  // A file whose summary is null or has no regions gets no temporary file and adds
                  // nothing to the rows.
                  if (fodmSummary != null && fodmSummary.Regions.Count > 0)
                  {

                     var pathTemp = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid() + ".tmp");
                     fodmSummary.ExportFile(pathTemp, FODM_SummaryContents.All);
                     Console.WriteLine(pathTemp);
                     outputFileNames.Add(pathTemp);

                     fileKeymap.Add(pathTemp, fodmFileKey);

                     var taskName = "";
                     // The task name is taken from the Task device property of the region at index
                     // 1. It stays empty when that property is absent.
                     if (fodmSummary.Regions[1] != null && fodmSummary.Regions[1].DeviceProperties["Task"] != null)
                     {
                        taskName = fodmSummary.Regions[1].DeviceProperties["Task"].Value;
                     }
                     tasknames.Add(pathTemp, taskName);
                  }

                  fodmSummary = null;
               }

               // Releases the device after reading. Later calls create a fresh one.
               _device = null;
               mpnFieldOpRow op = null;
               foreach (var outputFileName in outputFileNames)
               {
                  op = null;
                  var taskName = tasknames[outputFileName];
                  var key = fileKeymap[outputFileName];
                  file = Files.First(f => f.Key == key);
                  var t = new mpnFieldOpRow(Guid.NewGuid(), taskName
                     , new mpnFieldOpTask(mpnFCD.NONE, mpnTaskState.NONE, mpnTaskCategory.NONE, mpnTask.NONE));

                  var importer = new mpnFODMImporter(t);
                  importer.ImportFODMTablesFromFile(outputFileName);

                  mpnFile.DeleteFile(outputFileName);

                  var taskFromData = t.GetTaskFromFieldOpData();

                  // When the device gave no task name, one is derived from the imported data. For
                  // example, FERTILIZING becomes "Fertilizing". Any task other than the four
                  // listed becomes "Unknown".
                  if (taskName.IsNullOrEmpty())
                  {
                     if (taskFromData.Task == mpnTask.PLANTING)
                     {
                        taskName = "Planting";
                     }
                     else if (taskFromData.Task == mpnTask.FERTILIZING)
                     {
                        taskName = "Fertilizing";
                     }
                     else if (taskFromData.Task == mpnTask.SPRAYING)
                     {
                        taskName = "Spraying";
                     }
                     else if (taskFromData.Task == mpnTask.TILLAGE)
                     {
                        taskName = "Tillage";
                     }

                     if (taskName.IsNullOrEmpty() && taskName.IsNullOrEmpty())
                     {
                        taskName = "Unknown";
                     }
                  }

                  // Find returns the first row with this name. A match is reused only when its
                  // task also equals the derived task. Otherwise a new row with the same name is
                  // added, so one name can end up with several rows.
                  op = opRows.Find(item => item.SrcName == taskName);
                  if (op == null || !op.FieldOpTask.Equals(taskFromData))
                  {
                     op = new mpnFieldOpRow(Guid.NewGuid(), taskName, taskFromData);
                     opRows.Add(op);
                  }

                  // Tags each imported region with the monitor brand, model and this manager's key
                  // before moving it into the shared row.
                  foreach (var region in t.OpRegions)
                  {

                     region.MonitorBrand = "AgLeader";
                     region.MonitorModel = "Insight";
                     region.CardManagerRef = CardManager.Key;
                     op.OpRegions.Add(region);

                  }
               }

               if (op != null)
               {
                  PostProcessOpRegions(op);
               }
            }
            catch (Exception ex)
            {
               _logger.Error(ex.GetMessage(),ex);
               errors.Add(new mpnFieldOpsCardFileReadError(ex, null));
            }
         }

         // Post-processing and the harvest fix run even when no files were present or reading
         // failed, so both always see the current state of opRows.
         PostProcessOpRegions(opRows);

         mpnHarvestFieldOpCleaner.FixHarvestFieldOps(opRows);

         // A result is yielded only when there are regions or errors to report.
         if (opRows.GetAllOpRegions().Any() || errors.Any())
         {
            yield return new mpnFieldOpsCardFileReadResult(this, file, opRows, errors);
         }
         // This line runs only if the caller keeps enumerating after the yielded result.
         cb.EndProgress();
      }

        
      #endregion Private Methods
   }
}
