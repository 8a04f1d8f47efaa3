/*
 * Finds field-operation shapefiles under a card folder, unpacks zipped exports beside them, pairs
 * each shapefile with its metadata JSON and lists the accepted ones as card files. Derived readers
 * build each concrete file through GetFile. The file list is built lazily and cached in _files.
 * Once listed, files can be summarized as HTML, have their folders copied into archive sets, or be
 * read into field-operation rows and regions, with one result yielded per file that produced
 * regions. FieldOpMachineData splits a shapefile's sequence of sites into per-machine regions and
 * lays out each machine's sections across its width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.UI;
using Lanvolio.Shapefile.Net;
using Newtonsoft.Json;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    using Shapefile = Lanvolio.Shapefile.Net.Shapefile;

    /// <summary>
    /// Abstract base for readers. Derived classes turn one shapefile into a concrete card file
    /// through GetFile, and that file's FileType later decides whether ProcessOneFileType reads it
    /// as harvest or as application data.
    /// </summary>
    public abstract class FieldOperationsCardReader : mpnFieldOpsCardReader
    {
        private static readonly ILog _logger =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cache filled on the first FilesCore read, and only when HasData is true; otherwise it
        /// stays null. GetSummary reads its Count directly.
        /// </summary>
        private mpnCardFiles _files;

        protected FieldOperationsCardReader(Guid key, string baseFolder, FieldOperationsCardManager manager,
            mpnCardOptions options)
            : base(
                key, baseFolder, manager, options)
        {
            // HasData is set only when at least one zip export or metadata file exists anywhere
            // below the base folder. GetFileList with breakOnAny stops at the first accepted
            // shapefile, but it still extracts every zip export first, so constructing a reader
            // can write folders to the card.
            if (EnumerateValidFiles(BaseFolder, "*.dfo.zip", SearchOption.AllDirectories).Any()
                || EnumerateValidFiles(BaseFolder, "*-Deere-Metadata.json", SearchOption.AllDirectories).Any())
                HasData = GetFileList(BaseFolder, true).Any();
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // Built once; later reads return the cached list, and the result is null while
                // HasData is false.
                if (_files == null && HasData) _files = GetFileList(BaseFolder);
                return _files;
            }
        }
        
        /// <summary>
        /// Defines seven string property columns, extracts zip exports, then scans every shapefile
        /// below the base folder. A shapefile is kept only if its metadata file exists, lists
        /// SWATHWIDTH and SECTIONID attributes, and GetFile returns a non-null file. With
        /// breakOnAny the list is returned as soon as it holds one file.
        /// </summary>
        private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny = false)
        {
            var files = new mpnCardFiles();
            files.PropertyDefinitions.AddPropertyDefinition(GrowerPropertyName, typeof(string),
                25);
            files.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string),
                25);
            files.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string),
                25);
            files.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(string),
                25);
            files.PropertyDefinitions.AddPropertyDefinition("Product", typeof(string),
                25);
            files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string),
                25);
            files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string),
                25);

            //Extract .dfo.zip files into folders for each FODM zip if no folder already exists
            foreach (var dfoFile in EnumerateValidFiles(BaseFolder, "*.dfo.zip", SearchOption.AllDirectories))
            {
                var parent = Path.GetDirectoryName(dfoFile);
                var child = Path.GetFileNameWithoutExtension(dfoFile);
                // Worked example: for "C:\card\op1.dfo.zip", GetFileNameWithoutExtension strips
                // only ".zip", so the target folder is "C:\card\op1.dfo".
                var path = Path.Combine(parent, child);
                // A folder that exists but has no top-level shapefile is treated as an unfinished
                // extraction and is filled again, with overwrite enabled so existing entries are
                // replaced.
                if (!Directory.Exists(path) ||
                    !Directory.GetFiles(path, "*.shp", SearchOption.TopDirectoryOnly).Any())
                {
                    Directory.CreateDirectory(path);
                    ZipFile.ExtractToDirectory(dfoFile, path, true);
                }
            }

            foreach (var manifest in EnumerateValidFiles(BaseFolder, "*.shp", SearchOption.AllDirectories))
            {
                // The metadata file is looked up next to the shapefile, named from the shapefile
                // path with ".shp" swapped for the metadata suffix.
                var metadataFile = manifest.Replace(".shp", "-Deere-Metadata.json");

                if (File.Exists(metadataFile))
                {
                    FieldOpMetadata metadata;
                    {
                        // There is no try block here, so unreadable JSON throws out of
                        // GetFileList, and out of FilesCore or the constructor.
                        metadata = JsonConvert.DeserializeObject<FieldOpMetadata>(File.ReadAllText(metadataFile));
                    }

                    //We must skip this shapefile if it doesn't have important data we're going to look for later
                    if (metadata.DataAttributes == null
                        || !metadata.DataAttributes.Any()
                        || !metadata.DataAttributes.Has("SWATHWIDTH")
                        || !metadata.DataAttributes.Has("SECTIONID"))
                    {
                        continue;
                    }

                    var fileInfo = new FileInfo(manifest);
                    // The file's creation time is only a fallback; a non-default
                    // FieldOperationStartDate from the metadata replaces it.
                    var date = fileInfo.CreationTime;
                    if (metadata.FieldOperationStartDate != default)
                    {
                        date = metadata.FieldOperationStartDate;
                    }

                    var cropName = metadata.CropToken;
                    var key = GetStandardFileKey(fileInfo);
                    var fodmFile = GetFile(key, fileInfo, date, cropName, metadata);
                    if (fodmFile == null)
                        continue;

                    files.Add(fodmFile);
                    // When breakOnAny is false the scan goes on to the next shapefile; when it is
                    // true the first accepted file ends the search.
                    if (!breakOnAny)
                        continue;
                    return files;
                }

                // Reached only when the metadata file is absent; shapefiles dropped for missing
                // attributes or a null GetFile result are skipped silently.
                _logger.Warn($"Deere Field Operation Shapefile {manifest} is missing associated metadata file.  Field Operation will be skipped.");
            }

            return files;
        }

        /// <summary>
        /// Returning null makes GetFileList leave the shapefile out of the list.
        /// </summary>
        protected abstract FieldOperationsCardFile GetFile(string key, FileInfo fileInfo, DateTime time,
            string cropName, FieldOpMetadata metadata);

        /// <summary>
        /// Builds an HTML summary. It gives the overall date range, a list of distinct years when
        /// more than one is found, the selected count, and the dates of selected files only. Any
        /// exception is swallowed and whatever HTML was already built is returned.
        /// </summary>
        public override string GetSummary()
        {
            var summary = new StringBuilder();
            summary.Append(String.Format(
                "<p><font size='3' face='verdana' color='green'><b>{0} Card Manager Summary</b></font></p><font size='2' face='verdana'>",
                Name));

            try
            {
                // The range starts inverted (now and 1970) so the first file sets both ends; with
                // no files the text reports now to 1970.
                var earliest = DateTime.Now;
                var latest = DateTime.Parse("1/1/1970");
                var years = new List<int>();
                var selected = 0;
                var dates = new List<DateTime>();

                foreach (var fileRoot in Files)
                {
                    var file = (FieldOperationsCardFile) fileRoot;
                    var date = file.Date.Value;

                    if (date < earliest)
                        earliest = date;

                    if (date > latest)
                        latest = date;

                    if (file.Selected)
                    {
                        selected++;
                        dates.Add(date);
                    }

                    if (file.Season != null)
                    {
                        // Seasons that do not parse to an integer give 0 and are ignored. For
                        // example, "2021" adds 2021, while "Fall" adds nothing.
                        var year = ParseExtensions.TryParse<int>(file.Season, 0);
                        if (year > 0 && !years.Contains(year))
                            years.Add(year);
                    }
                }

                summary.Append(String.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>",
                    _files.Count, earliest, latest));

                if (years.Count > 1)
                {
                    summary.Append("<p>Multiple years of data were found on the card:");
                    summary.Append("<ul>");
                    foreach (var year in years)
                        summary.Append($"<li>{year}</li>");
                    summary.Append("</ul></p>");
                }

                summary.Append(String.Format("<p>{0} of {1} files selected", selected, _files.Count));
                summary.Append("<p>Individual file dates are listed below:");
                summary.Append("<ul>");
                foreach (var date in dates)
                    summary.Append(String.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", date));
                summary.Append("</ul>");

                summary.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
            }
            catch
            {
                // ignore
            }

            return summary.ToString();
        }

        /// <summary>
        /// Copies the folder of each selected file into an archive set, unless onlyNewData is set
        /// and the archive already holds that file key. Afterwards it records the file size in the
        /// set. The progress total counts all files, but Increment runs only for selected ones, and
        /// a false return ends the loop.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive,
            bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            var cb = new mpnCallbackForwarder(callback);
            var result = new mpnArchiveResult(archive);

            ArchiveDataSet.ArchiveSetRow archiveSet = null;

            cb.ShowProgress(0, Files.Count, "Copying files");

            foreach (var fileRoot in Files)
            {
                if (!fileRoot.Selected) continue;
                var file = (FieldOperationsCardFile) fileRoot;

                var season = file.Season;
                // taskName is never changed from "Unknown", so every file of one season goes into
                // the same archive set.
                var taskName = "Unknown";

                // Update progress
                if (!cb.Increment())
                    break;

                try
                {
                    var fileName = Path.GetFileName(file.FullPath);
                    if (!onlyNewData || !archive.HasFile(CardManager.Key, file.Key))
                    {
                        // An existing set in this result is reused before a new one is created, so
                        // a season gets at most one set per Archive call.
                        archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);
                        if (archiveSet == null)
                        {
                            archiveSet = CreateArchiveSet(archive, file, cropYear, taskName, comment);
                            result.ArchiveSets.Add(archiveSet);
                        }

                        //Retain folder structure, if applicable
                        var dirWithin = Path.GetDirectoryName(Path.GetRelativePath(BaseFolder, file.FullPath));
                        // Worked example: with BaseFolder "C:\card" and file
                        // "C:\card\a\op1.dfo\x.shp", dirWithin is "a\op1.dfo" and the copy lands
                        // in RawFolder\a\op1.dfo.
                        var rawFolder = Path.Combine(archiveSet.RawFolder, dirWithin);
                        if (!Directory.Exists(rawFolder))
                        {
                            Directory.CreateDirectory(rawFolder);
                        }

                        // The whole containing folder is copied, not just the shapefile, and the
                        // copy is skipped when the file is already in place.
                        if (!File.Exists(Path.Combine(rawFolder, fileName)))
                        {
                            mpnDirectory.CopyDirectory(Path.GetDirectoryName(file.FullPath), rawFolder, true, true, true);
                        }

                        // Integer division truncates to whole kilobytes: 1536 bytes gives 1, and
                        // anything under 1024 bytes gives 0.
                        var fileSize = (int) (new FileInfo(file.FullPath).Length/1024);
                        archiveSet.AddFile(file.Key, fileSize);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Deere Field Operations Card Manager Archive: " + e.Message);
                    // A warning is attached only when some archive set is already held; otherwise
                    // the failure is just logged and the loop moves on.
                    if (archiveSet != null)
                    {
                        result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {e.Message}", "");
                    }
                    continue;
                }
            }

            cb.EndProgress();

            return result;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            // Both entry points share one implementation.
            return ProcessOneFileType(callback);
        }

        /// <summary>
        /// Iterator: nothing runs until the caller enumerates it, and each file is read just before
        /// its result is yielded. A null callback is replaced by a forwarder wrapping null. The
        /// same errors list is passed to every result and keeps growing across later files.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            if (cb == null) cb = new mpnCallbackForwarder(null);

            // Kept across files; it is replaced only when a new field-op row is created for a
            // file.
            var regions = (mpnCardRegions) null;
            var currentFile = Files.FirstOrDefault();
            var errors = new List<mpnFieldOpsCardFileReadError>();

            foreach (FieldOperationsCardFile file in Files)
            {
                // A fresh container per file. It stays null for files GetShouldProcessFile
                // rejects, which then skip post-processing and yield nothing.
                FieldOps.mpnFieldOps fieldOps = null;

                if (!cb.Increment())
                    break;

                if (GetShouldProcessFile(file))
                {
                    currentFile = file;

                    try
                    {
                        var taskName = string.Empty;

                        fieldOps = new FieldOps.mpnFieldOps();

                        mpnFieldOpRow fieldOp;

                        var fileType = file.FileType;
                        const mpnFCD fcd = mpnFCD.Display;
                        const mpnTaskState opTaskState = mpnTaskState.Completed;

                        // Harvest files use a General task in the Harvest category. Application
                        // files take their task name from the file, and only the exact name
                        // "Tillage" maps to the Tillage task.
                        if (fileType == FieldOperationsFileType.Harvest)
                        {
                            taskName = "Harvest";
                            var fieldOpTask = new mpnFieldOpTask(fcd, opTaskState, mpnTaskCategory.Harvest, mpnTask.General);
                            fieldOp = fieldOps.Find(item => item.FieldOpTask.Equals(fieldOpTask));
                            if (fieldOp == null)
                            {
                                fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask) { Name = taskName, SrcName = taskName };
                                fieldOps.Add(fieldOp);
                                regions = new mpnCardRegions(fieldOp);
                            }
                            ((FieldOpHarvestFile) file).ReadAsHarvest(cb, regions);
                        }
                        else if (fileType == FieldOperationsFileType.Application)
                        {
                            taskName = file.Task;
                            var task = mpnTask.General;
                            
                            if (taskName == "Tillage")
                                task = mpnTask.Tillage;
                                
                            var fieldOpTask = new mpnFieldOpTask(fcd, opTaskState, mpnTaskCategory.Application, task);
                            // Application rows are matched by name, whereas harvest rows are
                            // matched by the whole task value.
                            fieldOp = fieldOps.Find(item => item.Name == taskName);
                            if (fieldOp == null)
                            {
                                fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask) { Name = taskName, SrcName = taskName };
                                fieldOps.Add(fieldOp);
                                regions = new mpnCardRegions(fieldOp);
                            }
                            ((FieldOpAppFile) file).ReadAsApplied(cb, fieldOp, regions);
                            // The task type is derived after reading, because it depends on the
                            // data ReadAsApplied put into the row.
                            fieldOp.TaskType = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(fieldOp);
                        }
                    }
                    catch (Exception e)
                    {
                        // A read failure is recorded but does not stop the loop; fieldOps is
                        // already non-null, so any partial data still goes through post-processing
                        // below.
                        errors.Add(new mpnFieldOpsCardFileReadError(e));
                        _logger.Error(e.Message);
                    }
                }

                // if no field ops found, we're done
                if (fieldOps == null)
                    continue;

                // Regions are post-processed before the harvest cleaner runs, and the result is
                // yielded only if some region survives both steps.
                PostProcessOpRegions(fieldOps);
                
                //Trim out harvest data when material is 0
                mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

                // The null-conditionals make a missing region list compare as false, so such a
                // file yields nothing.
                if (fieldOps?.GetAllOpRegions()?.Count() > 0)
                {
                    yield return new mpnFieldOpsCardFileReadResult(this, currentFile, fieldOps, errors);
                }
            }

            // end the progress
            cb.EndProgress();
        }
    }

    /// <summary>
    /// Splits a shapefile's site sequence into regions, each a run of consecutive sites from one
    /// machine with one set of section IDs. Each region becomes one machine with sections placed
    /// side by side.
    /// </summary>
    class FieldOpMachineData
    {
        /// <summary>
        /// SectionSet is shared between regions and can be swapped when sets merge; SectionWidths
        /// holds widths in metres from the sites of this region.
        /// </summary>
        class RegionData
        {
            public int StartIndex { get; }
            public int MachineID { get; }
            public SectionSet SectionSet { get; set; }
            public Dictionary<int, double> SectionWidths { get; }
            public bool HardBreak { get; }
            public double WidthConversionToM { get; private set; }

            public RegionData(SectionSet sectionSet, int startIndex, DfoSite site, double widthConversionToM,
                              bool hardBreak = false)
            {
                StartIndex = startIndex;
                MachineID = site.MachineID;
                SectionSet = sectionSet;
                SectionWidths = site.GetSectionWidths(widthConversionToM);
                HardBreak = hardBreak;
                WidthConversionToM = widthConversionToM;
                // At construction SectionWidths already holds every key with the same values, so
                // Update adds nothing to it and only registers the sections in the SectionSet.
                Update(SectionWidths);
            }

            /// <summary>
            /// New section IDs are added to both the set and the width map. A known ID reported
            /// with a different width throws; for example, widths {1: 3.0} updated with {1: 3.0, 2:
            /// 3.0} adds section 2, but {1: 2.5} throws.
            /// </summary>
            public void Update(Dictionary<int, double> sectionWidths)
            {
                foreach (var kvp in sectionWidths)
                {
                    SectionSet.AddSection(kvp.Key, kvp.Value, 0);
                    double prevWidth;

                    if (SectionWidths.TryGetValue(kvp.Key, out prevWidth))
                    {
                        if (prevWidth != kvp.Value)
                            throw new InvalidOperationException("The width of a section shouldn't change.");
                    }
                    else
                    {
                        SectionWidths.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Iterator over machine regions. Sites are walked in order, opening hard breaks or soft
        /// new regions as conditions change. Section sets that share IDs are then merged, adjacent
        /// soft regions with the same set are collapsed, and one machine is yielded per remaining
        /// region.
        /// </summary>
        public static IEnumerable<FieldOpMachineData> GetMachines(FieldOpMetadata metadata, Shapefile data)
        {
            var regions = new List<RegionData>();
            var sectionSets = new List<SectionSet>();

            // Section widths are converted with a factor from the SWATHWIDTH attribute's unit,
            // taken as millimetres when no unit is given, to metres.
            var tempUnit = metadata.DataAttributes["SWATHWIDTH"]?.Unit ?? mpnUnits.Millimeter;
            var unitConversion = mpnUOMConverter.GetConversionRate(tempUnit, mpnUnits.Meter);
		
            DfoSite site;
            using (var enumerator = DfoSite.GetSites(data).GetEnumerator())
            {
                // A shapefile with no sites yields no machines.
                if (!enumerator.MoveNext())
                    yield break;

                // const means list index, not section ID
                const int firstSite = 0;
                site = enumerator.Current;
                var index = firstSite;
                var prevTimestamp = site.Timestamp;
                var machineID = site.MachineID;
                var prevWidths = site.GetSectionWidths(unitConversion);
                
                var widths = prevWidths;
                var sectionSet = new SectionSet();
                sectionSets.Add(sectionSet);
                regions.Add(new RegionData(sectionSet, index, site, unitConversion));

                while (enumerator.MoveNext())
                {
                    site = enumerator.Current;

                    widths = site.GetSectionWidths(unitConversion);
                    index++;

                    // Start a new region if the machine ID rolls back (meaning that we got a file from the end of an
                    // earlier file), or if we aren't getting data fast enough, or the machine ID changed.
                    if (site.Timestamp < prevTimestamp ||
                        site.Timestamp - prevTimestamp > FieldOperationsCardFile.MaximumTimeGap ||
                        widthsChanged(widths, prevWidths) ||
                        site.MachineID != machineID)
                    {
                        // A hard break can still reuse the newest existing set that overlaps these
                        // IDs, so it may share a set with an earlier region.
                        regions.Add(new RegionData(getSectionSetForIDs(widths.Keys, sectionSets),
                                                   index, site, unitConversion, true));
                        machineID = site.MachineID;
                        prevWidths = widths;
                        sectionSet = regions[regions.Count - 1].SectionSet;
                    }
                    // If these sections are distinct from what we already have, start a new one.
                    else if (!sectionSet.Overlaps(widths.Keys))
                    {
                        regions.Add(new RegionData(getSectionSetForIDs(widths.Keys, sectionSets),
                                                   index, site, unitConversion));
                        sectionSet = regions[regions.Count - 1].SectionSet;
                    }
                    // Update the current region to include these sections, if we have to.
                    else
                    {
                        // Example: the set holds {1, 2, 3} and the site reports {3, 4}, so the
                        // last region gains section 4.
                        regions[regions.Count - 1].Update(widths);
                    }

                    // The timestamp advances on every site, while prevWidths and machineID move
                    // only at hard breaks.
                    prevTimestamp = site.Timestamp;
                }
            }

            // Merge section sets that should be the same.
            var merged = false;
            // Walking from the newest set backwards, each set folds into the nearest earlier set
            // it overlaps, and its regions are repointed. Example: A{1,2}, B{5}, C{2,3} leaves
            // A{1,2,3} and B, with C's regions now on A.
            for (var i = sectionSets.Count - 1; i > 0; i--)
            {
                var set1 = sectionSets[i];

                for (var j = i - 1; j >= 0; j--)
                {
                    var set2 = sectionSets[j];

                    if (set1.Overlaps(set2.SectionIDs))
                    {
                        set2.UnionWith(set1);

                        foreach (var region in regions)
                            if (region.SectionSet == set1)
                                region.SectionSet = set2;

                        sectionSets.RemoveAt(i);
                        merged = true;
                        break;
                    }
                }
            }

            // After a merge, a soft region that now shares its predecessor's set is dropped, and
            // the earlier region's start index covers both; hard breaks are kept.
            if (merged)
            {
                for (var i = regions.Count - 1; i > 0; i--)
                {
                    var region1 = regions[i - 1];
                    var region2 = regions[i];

                    if (!region2.HardBreak && region2.SectionSet == region1.SectionSet)
                        regions.RemoveAt(i);
                }
            }

            foreach (var region in regions)
            {  
                // Each yielded machine gets a new set built from the region's own widths, falling
                // back to the set's width for sections that came from other regions.
                yield return new FieldOpMachineData(metadata,
                                                    region.MachineID,
                                                    region.StartIndex,
                                                    new SectionSet(region.SectionSet.Sections.Select(section =>
                                                    {
                                                        int id = section.ID;
                                                        double? width = region.SectionWidths.TryGetValue(section.ID);
                                                        
                                                        return new Section(id, width ?? section.Width, 0);
                                                    })));
            }
        }

        /// <summary>
        /// Searches newest first and returns the first overlapping set. If none overlap, it appends
        /// an empty set, which RegionData's constructor then fills.
        /// </summary>
        static SectionSet getSectionSetForIDs(IEnumerable<int> sectionIDs, List<SectionSet> sectionSets)
        {
            for (var i = sectionSets.Count - 1; i >= 0; i--)
                if (sectionSets[i].Overlaps(sectionIDs))
                    return sectionSets[i];

            sectionSets.Add(new SectionSet());
            
            return sectionSets[sectionSets.Count - 1];
        }

        /// <summary>
        /// Only IDs present in both maps count, so sections that appear or disappear are not a
        /// change. Example: {1: 3, 2: 3} followed by {2: 3.5} returns true, while {1: 3} followed
        /// by {3: 3} returns false.
        /// </summary>
        static bool widthsChanged(Dictionary<int, double> widths, Dictionary<int, double> prevWidths)
        {
            foreach (var kvp in widths)
            {
                double prevWidth;

                if (prevWidths.TryGetValue(kvp.Key, out prevWidth) && prevWidth != kvp.Value)
                    return true;
            }
            
            return false;
        }

        public double MachineWidth { get; }
        public int StartingSiteIndex { get; }
        public SectionSet SectionSet { get; }
        public string Serial { get; }
        public FieldOpMetadata Metadata { get; }

        /// <summary>
        /// Serial is looked up by the machine ID as a string and is null when metadata has no such
        /// machine. Sections are laid out left to right in ID order, centred on zero. Example:
        /// widths 2, 3 and 5 give a total of 10, a starting edge of -5, and centres -4, -1.5 and
        /// 2.5.
        /// </summary>
        FieldOpMachineData(FieldOpMetadata metadata, int machineID, int startingSiteIndex, SectionSet sectionSet)
        {
            StartingSiteIndex = startingSiteIndex;
            Metadata = metadata;
            Serial = metadata.Machines?.TryGetValue(machineID.ToString())?.Serial;
            MachineWidth = sectionSet.Sections.Sum(s => s.Width); //Including Units - confusing - handle carefully
            var leftEdge = -MachineWidth/2;
            SectionSet = new SectionSet(sectionSet.Sections.OrderBy(s => s.ID).Select(s =>
            {
                var c = leftEdge + s.Width/2;
                leftEdge += s.Width; //Includes Unit Type - The SectionSet Width is in Meters (due to calculations)
                return new Section(s.ID, s.Width, c);
            }));            
        }
    }
}
