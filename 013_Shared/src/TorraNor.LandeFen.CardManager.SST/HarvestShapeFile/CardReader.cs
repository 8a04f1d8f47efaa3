/*
 * Finds harvest shapefiles under a base folder and exposes them as card files. A file is accepted
 * only if it has a sibling "-SST-Metadata.json" naming a Harvest operation and its first record
 * carries the required columns plus a time stamp and a crop. The constructor runs a cheap scan
 * that stops at the first match to set HasData. FilesCore builds the full list once, when first
 * asked. That list then feeds ProcessOneFileType, which merges every selected file into one
 * harvest field operation. It also feeds Archive (copies each file set into one archive set),
 * GetSummary (HTML report) and Clean (deletes the data files).
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.ApiBridge.SST;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorraNor.LandeFen.CardManagers.SST.HarvestShapefile
{
    #region //CardReader

    internal class CardReader : mpnFieldOpsCardReader
    {
        #region //Card Properties
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fixed identifier for this reader, handed to the base constructor.
        /// </summary>
        private static readonly Guid _key = new Guid("2ae4803a-b349-4bc5-948a-7966d1137b97");

        /// <summary>
        /// Cache filled by FilesCore; it stays null until the first access made while HasData is
        /// true.
        /// </summary>
        private mpnCardFiles _files;

        

        internal const string HarvestTaskName = "Harvest";


        #endregion

        #region //Constructors

        internal CardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            // HasData is only assigned when at least one .shp exists anywhere below the base
            // folder. Even then, it is true only if GetFileList with breakOnAny accepts a file,
            // and that call returns right after the first accepted one.
            if (Directory.GetFiles(BaseFolder, "*.shp", SearchOption.AllDirectories).GetLength(0) > 0)
                HasData = GetFileList(BaseFolder, true).Any();
        }

        #endregion

        #region //Properties

        public override string TypeOfFieldOps { get { return ""; } }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built at most once. If HasData is false, the getter returns null
                // rather than an empty list.
                if (_files == null && HasData) _files = GetFileList(BaseFolder, false);
                return _files;
            }
        }
        #endregion

        #region //Methods - Private



        /// <summary>
        /// Returns a card file for each shapefile that passes every check in turn. The metadata
        /// file must exist, the shapefile must be complete, the metadata Operation must equal
        /// "Harvest" ignoring case, all required columns must be present, and the first record must
        /// have non-null Time_Stamp and Crop. A failure in one file is logged and the scan moves
        /// on. An outer failure returns whatever was collected so far.
        /// </summary>
        private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {

            mpnCardFiles fileList = new mpnCardFiles();

            try
            {
                // The Size property column is declared before any file is added to the list.
                fileList.PropertyDefinitions.AddPropertyDefinition("Size", typeof(string), 25, 0);
                if (Directory.Exists(BaseFolder))
                {
                    foreach (string f in EnumerateValidFiles(BaseFolder, "*.shp", SearchOption.AllDirectories))
                    {
                        try
                        {
                        string metaFile = MetadataFile(f);
                        if (File.Exists(metaFile))
                        {
                            // An incomplete shapefile is logged and skipped before its metadata is
                            // read.
                            if (!IsShapefileComplete(f))
                            {
                                _logger.Warn(@"Shapefile " + f + " is incomplete, missing either the .shx or .dbf file");
                                continue;
                            }
                            mpnSSTFieldOpMetadata metadata = mpnSSTFieldOpMetadata.FromJson(File.ReadAllText(metaFile));
                            if (metadata.Operation.Equals(HarvestTaskName, StringComparison.OrdinalIgnoreCase))
                            {

                                FileInfo fileInfo = new FileInfo(f);

                                mpnShapefileReader.Options readerOptions = new mpnShapefileReader.Options();
                                // Only the first record is read. Its time stamp, crop and crop
                                // year stand in for the whole file.
                                readerOptions.MaxRows = 1;

                                using (mpnGISVectorFeatureSet fs = mpnShapefileReader.ReadIntoGISVectorFeatureSet(f, readerOptions))
                                {
                                    bool success = true;

                                    // One missing required column is enough to reject the file.
                                    foreach (string column in CardFile.RequiredColumns)
                                    {
                                        if (!((mpnGISFeatureSet)fs).Attributes.Contains(column))
                                        {
                                            success = false;
                                            break;
                                        }
                                    }

                                    if (success)
                                    {
                                        object timestamp = null;
                                        object crop = null;
                                        object cropYear = null;

                                        mpnGISFeature feature = fs[0];

                                        if (feature.Attributes["Time_Stamp"] != null)
                                        {
                                            timestamp = feature.GetRawValue(feature.Attributes["Time_Stamp"]);
                                        }

                                        if (feature.Attributes["Crop"] != null)
                                        {
                                            crop = feature.GetRawValue(feature.Attributes["Crop"]);
                                        }

                                        // Time stamp and crop are both required, while crop year
                                        // is optional. For example, Crop_Year 2021 gives
                                        // CropSeason 2021, and no Crop_Year gives 0. A crop year
                                        // that Convert.ToInt16 cannot handle throws, and that file
                                        // is then logged and skipped.
                                        if (timestamp != null && crop != null)
                                        {
                                            if (feature.Attributes["Crop_Year"] != null)
                                            {
                                                cropYear = feature.GetRawValue(feature.Attributes["Crop_Year"]);
                                            }

                                            // The start date is parsed from the field's string
                                            // form using the current culture's date rules.
                                            metadata.FieldOperationStartDate = DateTime.Parse(feature["Time_Stamp"].ToString());
                                            metadata.CropToken = crop.ToString();
                                            metadata.CropSeason = cropYear == null ? 0 : Convert.ToInt16(cropYear);
                                        }
                                        else
                                        {
                                            success = false;
                                        }

                                    }

                                    if (success)
                                    {
                                        string key = GetStandardFileKey(fileInfo);
                                        // A fresh random ID is assigned each time the list is
                                        // built, so the same file gets a different
                                        // FieldOperationId on every scan.
                                        metadata.FieldOperationId = Guid.NewGuid().ToString();
                                        fileList.Add(new CardFile(key, fileInfo, metadata, this));
                                        if (breakOnAny) return fileList;
                                    }
                                }
                            }
                        }
                        }
                        catch (Exception ex)
                        {
                            // This catch sits inside the loop, so one unreadable file does not
                            // stop the others from being checked.
                            _logger.Error("Error reading shapefile " + f + ": " + ex.Message, ex);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                _logger.Error("Error Getting File List: " + ex.Message, ex);
            }

            return fileList;
        }

        /// <summary>
        /// The metadata path sits in the shapefile's own folder. For example, Field1.shp maps to
        /// Field1-SST-Metadata.json.
        /// </summary>
        public static string MetadataFile(string shapeFile)
        {
            return Path.Combine(Path.GetDirectoryName(shapeFile), Path.GetFileNameWithoutExtension(shapeFile) + "-SST-Metadata.json");
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);

        }



        /// <summary>
        /// Builds an HTML report from each file's last write time and selection state. Any
        /// exception stops the report and returns whatever HTML had been appended up to that point.
        /// </summary>
        public override string GetSummary()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<p><font size='3' face='verdana' color='green'><b>SST Harvest Shapefile Card Manager Summary</b></font></p><font size='2' face='verdana'>");

            try
            {
                // The range starts inverted so that the first file narrows both ends. With no
                // files, the text shows the current date and 1970 as the range.
                DateTime MinDate = DateTime.Now;  //init min date to now
                DateTime MaxDate = DateTime.Parse("1/1/1970");  //init max date to a default
                List<int> Seasons = new List<int>();
                int selected = 0;
                int deselected = 0;
                List<DateTime> selectedDates = new List<DateTime>();
                List<DateTime> deselectedDates = new List<DateTime>();

                foreach (CardFile f in Files)
                {
                    FileInfo shapeFile = new FileInfo(f.FullPath);
                    if (shapeFile.LastWriteTime < MinDate) MinDate = shapeFile.LastWriteTime;
                    if (shapeFile.LastWriteTime > MaxDate) MaxDate = shapeFile.LastWriteTime;
                    if (f.Selected)
                    {
                        selected++;
                        selectedDates.Add(shapeFile.LastWriteTime);
                    }
                    else
                    {
                        deselected++;
                        deselectedDates.Add(shapeFile.LastWriteTime);
                    }
                    // Only positive, distinct seasons are collected, and the list is shown only
                    // when more than one season was found.
                    if (f.Season != null)
                    {
                        int year = f.Season.TryParse<int>(0);
                        if (year > 0 && !Seasons.Contains(year)) Seasons.Add(year);
                    }
                }
                sb.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count, MinDate, MaxDate));

                if (Seasons.Count > 1)
                {
                    sb.Append("<p>Multiple years of data were found in the shapefile(s):");
                    sb.Append("<ul>");
                    foreach (int s in Seasons)
                        sb.Append(string.Format("<li>{0}</li>", s));
                    sb.Append("</ul></p>");
                }

                sb.Append(string.Format("<p>{0} of {1} files selected:", selected, Files.Count));
                sb.Append("<ul>");
                foreach (DateTime d in selectedDates)
                    sb.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", d));
                sb.Append("</ul>");

                if (deselected > 0)
                {
                    sb.Append(string.Format("<p>{0} of {1} files not selected. These files will not be processed:</p>", deselected, Files.Count));
                    sb.Append("<ul>");
                    foreach (DateTime d in deselectedDates)
                        sb.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", d));
                    sb.Append("</ul>");
                }

                sb.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
            }
            catch {}

            return sb.ToString();
        }
        #endregion

        #region //Methods - Public

        /// <summary>
        /// Copies each card file's .shp, .shx, .dbf and metadata JSON, plus a .prj when one exists,
        /// into the raw folder of a single archive set. The set is created from the first file that
        /// is not skipped, so when nothing is copied, no set is added to the result. A false return
        /// from Increment stops the loop early.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
            cb.ShowProgress(0, Files.Count, "Copying log files");

            mpnArchiveResult result = new mpnArchiveResult(archive);

            ArchiveDataSet.ArchiveSetRow set = null;
            foreach (mpnCardFile cardFile in Files)
            {
                if (!cb.Increment()) break;
                try
                {
                    //Archive shapefiles

                    string fileName = Path.GetFileNameWithoutExtension(cardFile.FullPath).Replace("'", "");
                    // The archive name is the file name without extension and with apostrophes
                    // removed. With onlyNewData set, a name already archived under this manager's
                    // key is skipped.
                    if (onlyNewData && archive.HasFile(CardManager.Key, fileName)) continue;

                    if (set == null)
                    {
                        set = CreateArchiveSet(archive, cardFile, cropYear, HarvestTaskName, comment);
                        result.ArchiveSets.Add(set);
                    }

                    string outPath = set.RawFolder;
                    Directory.CreateDirectory(outPath);

                    string path = cardFile.FullPath;

                    string newFileBase = Path.Combine(outPath, fileName);

                    // Existing copies are overwritten. If a required sibling is missing, the copy
                    // throws, the catch below logs it, and the file is not added to the set.
                    File.Copy(path, newFileBase + ".shp", true);
                    File.Copy(Path.ChangeExtension(path, ".shx"), newFileBase + ".shx", true);
                    File.Copy(Path.ChangeExtension(path, ".dbf"), newFileBase + ".dbf", true);
                    File.Copy(MetadataFile(path), newFileBase + "-SST-Metadata.json", true);
                    string prjPath = Path.ChangeExtension(path, ".prj");
                    if (File.Exists(prjPath))
                    {
                        File.Copy(prjPath, newFileBase + ".prj", true);
                    }


                    // The size is recorded in whole kilobytes of the .shp alone, truncated. For
                    // example, 5,000 bytes gives 4.
                    int size = (int)(new FileInfo(cardFile.FullPath).Length / 1024);
                    set.AddFile(fileName, size);

                }
                catch (Exception ex)
                {
                    _logger.Error(ex.GetMessage(), ex);
                }
            }
            cb.EndProgress();
            return result;
        }
        #endregion

        /// <summary>
        /// Runs as an iterator, so nothing happens until the caller enumerates. Every processed
        /// file reads into the same field operation, and region post-processing and harvest cleanup
        /// run once after the loop. At most one result is yielded. EndProgress runs only when
        /// nothing is yielded or when the caller asks for the next item after the result.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback callback)
        {
            mpnFieldOps fieldOps = new mpnFieldOps();
            mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
            int i = 0;

            // Starts as the first file and then tracks the last file actually processed, so the
            // result names that file. With no files, it is null.
            mpnCardFile forYield = Files.FirstOrDefault();

            List<mpnFieldOpsCardFileReadError> errors = new List<mpnFieldOpsCardFileReadError>(); 

            foreach (CardFile f in Files)
            {
                i++; 
                if (!cb.Increment()) break;
                if (!GetShouldProcessFile(f)) continue;
                forYield = f; 
                try
                {
                    // The single harvest field operation is created on the first processed file.
                    // Every later file appends into fieldOps[0].
                    if (fieldOps.Count == 0)
                    {
                        mpnFieldOpTask task = new mpnFieldOpTask(mpnFCD.Default, mpnTaskState.Complete, mpnTaskCategory.TargetRow, mpnTask.Harvest);
                        mpnFieldOpRow fieldOp = new mpnFieldOpRow(Guid.NewGuid(), HarvestTaskName, task );
                        fieldOp.Name = HarvestTaskName;
                        fieldOp.SrcName = HarvestTaskName;
                        fieldOps.Add(fieldOp);
                    }
                    f.ReadAsHarvest(cb, fieldOps[0]);



                }
                catch (Exception ex)
                {
                    
                    // The error is kept for the result and the loop carries on with the next file.
                    errors.Add(new mpnFieldOpsCardFileReadError(ex, null));
                    _logger.Error(ex.Message);
                }

            }
            PostProcessOpRegions(fieldOps);

            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

            // A null region list makes the comparison false. In that case a result is yielded only
            // if errors were collected.
            if (fieldOps.GetAllOpRegions()?.Count() > 0 || errors.Count > 0)
                yield return new mpnFieldOpsCardFileReadResult(this, forYield, fieldOps, errors);
            cb.EndProgress();

        }

        /// <summary>
        /// Deletes each card file's .shp, .shx, .dbf, .txt and .prj. File.Delete does not throw for
        /// a missing file, but other failures are logged per file. The method always returns true.
        /// </summary>
        internal bool Clean()
        {
            foreach (mpnCardFile f in Files)
                try
                {
                    string dataPath = f.FullPath;

                    File.Delete(dataPath);
                    File.Delete(Path.ChangeExtension(dataPath, ".shx"));
                    File.Delete(Path.ChangeExtension(dataPath, ".dbf"));
                    File.Delete(Path.ChangeExtension(dataPath, ".txt"));
                    File.Delete(Path.ChangeExtension(dataPath, ".prj"));

                }
                catch (Exception e)
                {
                    _logger.Error("Clean", e);
                }

            return true;
        }

    }

    #endregion
}
