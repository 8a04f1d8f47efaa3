/*
 * Reads AgLeader Versatile cards: it finds every .agdata file under the card folder and lists one
 * card file per log file inside it. It can also copy the selected files into an archive set, or
 * read them into field operations. FilesCore builds the list on first use by unpacking each
 * .agdata into a temporary folder. Archive and ProcessOneFileType then work from that cached list.
 * Processing opens one reader per physical .agdata file and yields results in batches capped by
 * covered area. Each batch is fixed up with AgLeader monitor details and the card manager key
 * before it is returned.
 */
using AgLeader.VersaComponent;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
  public class VersaFieldOpsCardReader : mpnFieldOpsCardReader
  {
    private static readonly Guid _key = new Guid("7353708a-6fc0-4ba3-8deb-25d5c179042f");
    private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
    /// <summary>
    /// Area limit for one batch of field ops held in memory; once the running total of AreaCovered
    /// goes above it, ProcessOneFileType yields the batch early.
    /// </summary>
    private const double MaxAreaToProcessInMemory = 750000;
    /// <summary>
    /// Cached file list, filled once by FilesCore and reused by every later call.
    /// </summary>
    private mpnCardFiles _files;

    public VersaFieldOpsCardReader(string baseFolder, VersaCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
    {
      // Searches all subfolders; Directory.EnumerateFiles throws if baseFolder does not exist.
      HasData = Directory.EnumerateFiles(baseFolder, "*.agdata", SearchOption.AllDirectories).Any();
    }

    public override string TypeOfFieldOps => "";

    private string DeviceName { get; set; }

    protected override mpnCardFiles FilesCore
    {
      get
      {
        // Builds the list only while it is still null and the constructor found .agdata files;
        // with no data the property returns null.
        if (_files == null && HasData)
        {
          _files = GetFileList(BaseFolder, false);
          // The device name is taken from the first listed file only, and later becomes the
          // default monitor model in FixupFieldOps.
          if (_files.Any() && ((VersaCardFile)_files.First()).DeviceName.IsNotNullOrEmpty())
          {
            DeviceName = ((VersaCardFile)_files.First()).DeviceName;
          }
        }

        return _files;
      }
    }

    private static string CreateTempFolder()
    {
      return mpnTempPath.CreateTorraNorTempFolder("VersaCardManager" + Guid.NewGuid());
    }

    private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
    {
      var files = new mpnCardFiles();

      // Columns shown for each file, with their widths; Season allows 4 characters, enough for a
      // year.
      files.PropertyDefinitions.AddPropertyDefinition(GrowerPropertyName, typeof(string), 25);
      files.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string), 25);
      files.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string), 25);
      files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4);
      files.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(string), 25);
      files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25);

      if (Directory.Exists(rootFolder))
      {
        var agdataFiles = EnumerateValidFiles(BaseFolder, "*.agdata", SearchOption.AllDirectories);

        // One temporary unpack folder is shared by every .agdata file in this pass and removed in
        // the finally block, including after an early return.
        var unpackFolder = CreateTempFolder();

        try
        {
          foreach (var agDataFile in agdataFiles)
          {
            _logger.Debug("GetFileList: agDataFile = '" + agDataFile + "'");
            // A failure in one .agdata file is logged and the loop moves on to the next file.
            try
            {
            using (var reader = new AgLeaderReaderWrapper(agDataFile, unpackFolder))
            {
              var logFiles = reader.FileReader.LogFileList;
              _logger.Debug($"GetFileList: logFiles.Count = {logFiles.Count}");

              foreach (var agleaderFile in logFiles)
              {
                _logger.Debug($"GetFileList: agleaderFile.FileGuid = {agleaderFile.FileGuid}");
                var logGroups = agleaderFile.LogGroupList;
                _logger.Debug($"GetFileList: logGroups.Count = {logGroups.Count}");

                foreach (var logGroup in logGroups)
                {
                  var logContexts = logGroup.LogContextList;
                  _logger.Debug($"GetFileList: logContexts.Count = {logContexts.Count}");

                  foreach (var logContext in logContexts)
                  {
                    var logDataStreams = logContext.LogDataStreamList;
                    _logger.Debug($"GetFileList: logDataStreams.Count = {logDataStreams.Count}");

                    foreach (var audit in logDataStreams)
                    {
                      // Files are keyed by the log file GUID, so only the first data stream of
                      // each log file creates an entry; later streams in the same log file are
                      // skipped.
                      if (!files.Contains(agleaderFile.FileGuid.ToString()))
                      {
                        _logger.Debug($"GetFileList: Adding file with key {agleaderFile.FileGuid}");
                        files.Add(new VersaCardFile(agDataFile, agleaderFile, audit, this));
                        // With breakOnAny, the search stops at the first file found, which is
                        // enough to tell whether the card holds data.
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
            }
            catch (Exception ex)
            {
              _logger.Error("Error reading AgLeader Versatile file '" + agDataFile + "': " + ex.Message, ex);
            }
          }
        }
        catch (Exception ex)
        {
          _logger.Error("Error reading AgLeader Versatile files: " + ex.Message, ex);
        }
        finally
        {
          mpnDirectory.DeleteDirectory(unpackFolder, true);
        }
      }
      return files;
    }

    public override string GetSummary()
    {
      var sb = new System.Text.StringBuilder();

      try
      {
        sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));
        var selectedFiles = Files.Where(c => c.Selected).Cast<VersaCardFile>();
        // These starting values are overwritten at once; with no selected files, Min throws, and
        // the empty catch returns only the title built so far.
        var minDate = DateTime.Now;
        var maxDate = DateTime.Parse("1/1/1970");

        minDate = selectedFiles.Min(c => c.Date.Value);
        maxDate = selectedFiles.Max(c => c.Date.Value);
        var dates = selectedFiles.OrderBy(c => c.Date.Value).Select(c => c.Date.Value).Distinct();
        var growers = selectedFiles.Where(c => c.Grower != null).Select(c => c.Grower).Distinct();
        // Only seasons that parse to a positive integer count as crop years.
        var cropYears = selectedFiles.Where(c => c.Season.TryParse<int>() > 0).Select(c => c.Season.TryParse<int>().Value).Distinct();

        sb.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
        sb.Append(mpnCardSummaryFormatter.FormatCropYears(cropYears));

        sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(selectedFiles.Count(), minDate, maxDate));

        sb.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected", selectedFiles.Count(), Files.Count)));
        sb.Append(mpnCardSummaryFormatter.FormatDates(dates));

        sb.Append(mpnCardSummaryFormatter.FormatTrademark());
      }
      catch { }

      return sb.ToString();
    }

    public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
    {
      var forwarder = new mpnCallbackForwarder(callback);
      var results = new mpnArchiveResult(archive);
      ArchiveDataSet.ArchiveSetRow archiveSet = null;
      // Several card files can share one .agdata path, so each physical file is copied only once
      // per archive run.
      var alreadySeen = new HashSet<string>();

      foreach (var c in this.Files)
      {
        if (c.Selected)
        {
          var season = c.Season;
          var task = ((VersaCardFile)c).Task;
          try
          {
            // Stops the loop when the callback reports cancellation.
            if (!forwarder.Increment()) break;

            var fileName = Path.GetFileNameWithoutExtension(c.FullPath);

            if (alreadySeen.Contains(c.FullPath) == false) // meaning this file has not just been archived
            {
              // With onlyNewData, a file is skipped if the archive already holds its name, without
              // extension, under this card manager's key.
              if (!onlyNewData || !archive.HasFile(this.CardManager.Key, fileName))
              {
                if (archiveSet == null)
                {
                  // The archive set is created only when the first file actually needs copying,
                  // and every later file goes into that same set.
                  archiveSet = CreateArchiveSet(archive, c, cropYear, task, comment);
                  results.ArchiveSets.Add(archiveSet);
                }
                var folder = archiveSet.RawFolder;
                Directory.CreateDirectory(folder);
                // The folder layout below BaseFolder is kept. For example, BaseFolder D:\card and
                // file D:\card\sub\a.agdata give RawFolder\sub\a, which is then copied as
                // RawFolder\sub\a.agdata, overwriting any existing copy.
                var copyTo = Path.Combine(folder, Path.ChangeExtension(Path.GetRelativePath(BaseFolder, c.FullPath), null));
                Directory.CreateDirectory(Path.GetDirectoryName(copyTo));
                File.Copy(c.FullPath, copyTo + ".agdata", true);
                alreadySeen.Add(c.FullPath);
                // The size is recorded in whole kilobytes by integer division, so 1500 bytes gives
                // 1.
                archiveSet.AddFile(fileName, (int)(new FileInfo(c.FullPath).Length / 1024));
              }
            }
          }
          catch (Exception ex)
          {
            _logger.Error(ex.Message);
            // An error that happens before any archive set exists is only logged.
            if (archiveSet != null)
              results.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{c.Name} could not be archived: {ex.Message}", "");
          }
        }
      }

      forwarder.EndProgress();

      return results;
    }

    public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
    {
      return ProcessOneFileType(callback);
    }

    public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
    {
      // Uses a forwarder with no target when no callback is given, so the progress calls below
      // still work.
      cb = cb ?? new mpnCallbackForwarder(null);
      string unpackFolder = CreateTempFolder();
      AgLeaderReaderWrapper reader = null;

      try
      {
        // Each physical .agdata file is opened once, and all card files listing that path are read
        // through the same reader.
        foreach (string physicalAgDataFile in Files.Select(f => f.FullPath).Distinct())
        {
          reader = new AgLeaderReaderWrapper(physicalAgDataFile, unpackFolder);
          var opRegions = new mpnFieldOps();
          var cardProducts = new mpnCardProducts();
          var readErrors = new List<mpnFieldOpsCardFileReadError>();
          double totalAreaInMemory = 0;
          var files = Files.Where(f => f.FullPath == physicalAgDataFile && GetShouldProcessFile(f)).ToList();
          foreach (VersaCardFile f in files)
          {
            try
            {
              // The reader is disposed and set to null after each yielded batch, so it is reopened
              // here for the rest of the same .agdata file.
              if (reader == null)
              {
                reader = new AgLeaderReaderWrapper(physicalAgDataFile, unpackFolder);
              }
              var logFile = reader.FileReader.FindLogFileByFileID(f.AgLeaderLogFileGuid);

              string taskName = string.Empty;
              mpnFieldOpRow fieldOpRow = null;
              mpnFieldOpTask task = null;
              mpnCardRegions cardRegions = null;

              if (f.IsForageHarvest)
              {
                taskName = "ForageHarvest";
                task = new mpnFieldOpTask(mpnFCD.Official, mpnTaskState.Fixed,
                  mpnTaskCategory.Harvest, mpnTask.ForageHarvest);
              }
              else if (f.IsGrainHarvest)
              {
                taskName = "Harvest";
                task = new mpnFieldOpTask(mpnFCD.Official, mpnTaskState.Fixed,
                  mpnTaskCategory.Harvest, mpnTask.GrainHarvest);
              }
              else
              {
                taskName = f.Task;
                task = new mpnFieldOpTask(mpnFCD.Official, mpnTaskState.Fixed,
                  mpnTaskCategory.Application);
              }

              // Files with the same task name are merged into one field op row; a new row is
              // created only for an unseen name.
              fieldOpRow = opRegions.FirstOrDefault(item => item.Name == taskName);
              if (fieldOpRow == null)
              {
                fieldOpRow = new mpnFieldOpRow(Guid.NewGuid(), taskName, task) { Name = taskName, SrcName = taskName, GrowerXRef = f.SrcGrowerKey };
                opRegions.Add(fieldOpRow);
                // cardRegions is set only when the row is new, and stays null when the file adds
                // to an existing row.
                cardRegions = new mpnCardRegions(fieldOpRow);
              }
              // When CardOptions is null, the sensor filter falls back to the enum's default
              // value.
              var result = f.Read(cb, fieldOpRow, cardRegions, logFile, cardProducts, CardOptions?.SensorClassificationFilter ?? default(mpnSensorClassification.SensorClassificationType));
              // Read reports failure in the tuple's second item; throwing it here records it in
              // readErrors through the catch below.
              if (result.Item2 != null) throw result.Item2;
              // Harvest rows keep the task set above, while other tasks get their type from the
              // data just read.
              if (!f.IsHarvest) fieldOpRow.TaskType = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(fieldOpRow);
              totalAreaInMemory += f.AreaCovered;
            }
            catch (Exception ex)
            {
              _logger.Error(ex.Message);
              readErrors.Add(new mpnFieldOpsCardFileReadError(ex));
            }

            // A batch ends at the last file of this .agdata or once the area total passes the
            // limit. For example, four files of 400000 each yield after the second (800000) and
            // again after the fourth.
            if (f.Key == files.Last().Key || totalAreaInMemory > MaxAreaToProcessInMemory)
            {
              FixupFieldOps(opRegions);
              reader.Dispose();
              reader = null;

              yield return new mpnFieldOpsCardFileReadResult(this, f, opRegions, readErrors);
              // The product list and read errors carry over into the next batch of the same
              // .agdata file; only the ops and the area total are reset.
              opRegions = new TorraNor.FieldOps.mpnFieldOps();
              totalAreaInMemory = 0;
            }
          }
        }
      }
      finally
      {
        // Covers leaving the loop early, by an exception or a consumer that stops enumerating,
        // while a reader is still open.
        if (reader != null)
          reader.Dispose();

        mpnDirectory.DeleteDirectory(unpackFolder, true);
      }
      cb.EndProgress();
    }

    private void FixupFieldOps(mpnFieldOps fieldOps)
    {
      // Applies the shared post-processing and harvest cleanup before stamping each op region.
      if (fieldOps != null)
      {
        PostProcessOpRegions(fieldOps);
        mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
        if (fieldOps.GetAllOpRegions().Any())
        {
          foreach (var opRegion in fieldOps.GetAllOpRegions())
          {
            opRegion.MonitorBrand = "AgLeader";
            // An existing monitor model is kept; only empty ones get the device name, or an empty
            // string when none was found.
            if (opRegion.MonitorModel.IsNullOrEmpty())
              opRegion.MonitorModel = DeviceName ?? "";
            opRegion.CardManagerRef = CardManager.Key;
          }// Regions                  
        } // any regions
      }
    }
  }
}
