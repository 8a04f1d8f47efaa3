/*
 * Reads a Precision Planting 20/20 Gen 1-2 card folder through COM field-operations components,
 * lists its files with their properties, summarizes them as HTML, copies them into archive sets
 * and turns each one into an operation region. The constructor checks the folder layout with
 * Common.IsGen1_2 and probes for a single file to set HasData. FilesCore builds the full list
 * lazily and caches it. GetFileList creates the driver and device once and keeps them in fields,
 * and ProcessOneFileType later reads task data through that same device.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class PPGen2AppliedCardReader : mpnFieldOpsCardReader
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Guid _key = new Guid("{166E34BF-B9EC-4446-9854-E401DD9FDDE8}"); //must remain constant from version to version
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        /// <summary>
        /// These names define the property columns in GetFileList and serve as lookup keys; only
        /// file properties whose key matches one of them are copied to a card file.
        /// </summary>
        internal const string FieldIDPropertyName = "Field ID";
        internal const string FarmPropertyName = "Farm";
        internal const string FieldPropertyName = "Field";
        internal const string SeasonPropertyName = "Season";
        internal const string CropPropertyName = "Crop";
        internal const string SizePropertyName = "Size";
        internal const string DatePropertyName = "Date";

        /// <summary>
        /// The device and driver are created once by GetFileList and reused by ProcessOneFileType
        /// to read task data, so Files must be built before any file is read.
        /// </summary>
        private IfoDevice _device;
        private IfoFODD _fodd;
        /// <summary>
        /// Built on first access to FilesCore and then cached; it stays null while HasData is
        /// false.
        /// </summary>
        private mpnCardFiles _files;

        public override string TypeOfFieldOps
        {
            get
            {
                return "";
            }
        }
        //contstruction

        private string _foddProgID = "pp2020FOD.fodPrecisionPlantingReader";

        /// <summary>
        /// Only a folder that passes the Gen 1-2 check is probed, with breakOnAny stopping after
        /// the first file, so HasData means at least one listed file exists.
        /// </summary>
        public PPGen2AppliedCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
        {
            //enumerate the file schemas

            if (Common.IsGen1_2(baseFolder, 3))
            {
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

        //private properties

        protected override mpnCardFiles FilesCore
        {
            // Builds the complete list once; later calls return the cached list, and while HasData
            // is false the result is null.
            get
            {
                if (_files == null)
                {
                    if (HasData)
                    {
                        _files = GetFileList(BaseFolder, false);
                    }
                }
                return _files;
            }
        }


        //private methods

        private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            mpnCardFiles files = new mpnCardFiles();
            files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4, 0);
            files.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(FieldIDPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), 25, 0);
            // Any failure, including a COM class that cannot be created, is logged below, and the
            // files collected so far are returned.
            try
            {
                if (Directory.Exists(baseFolder))
                {
                    if (Common.IsGen1_2(baseFolder, 3))
                    {
                        // The driver and device are created from COM ProgIDs only on the first
                        // call and then kept; the driver's context is set to "Summary" when it is
                        // created.
                        if (_fodd == null)
                        {
                            _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
                            if (_fodd == null)
                            {
                                throw new ApplicationException("Unable to load Precision Planting FODD");
                            }
                            _fodd.Context = "Summary";

                        }
                        if (_device == null)
                        {
                            _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
                        }
                        if (_device == null)
                        {
                            throw new ApplicationException("Unable to load FODM Device");
                        }

                        // The driver is loaded and the device pointed at this folder on every
                        // call, so the device's Files reflect the folder passed in.
                        _device.LoadDriver(_fodd);
                        _device.Folder = baseFolder;
                        foreach (IfoFile file in _device.Files)
                        {
                            FileInfo fileInfo = new FileInfo(file.FullPath);
                            ApplicationCardFile sdc = new ApplicationCardFile(file.Key, fileInfo);
                            // Season is set to "0" here, replacing the value the constructor took
                            // from the property bag.
                            sdc.Season = "0";
                            // Every card file gets a date for the summary's range, falling back to
                            // the last write time when the "Date" property is missing or
                            // unparsable.
                            sdc.Date = (file.Properties[DatePropertyName] != null && DateTime.TryParse(file.Properties[DatePropertyName].Value, out DateTime parsedDate)) ? parsedDate : fileInfo.LastWriteTime;
                            sdc.Task = file.Properties["Task"] != null ? file.Properties["Task"].Value : string.Empty;
                            foreach (IfoProperty prop in file.Properties)
                            {
                                //copy match properties
                                if (files.PropertyDefinitions.Contains(prop.Key))
                                {
                                    sdc.Properties[prop.Key] = prop.Value;
                                }
                            }
                            files.Add(sdc);
                            // With breakOnAny the method returns after the first file, which is
                            // all the constructor needs to set HasData.
                            if (breakOnAny)
                            {
                                return files;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error in PP Gen 1-2 Applied Card Reader:  GetFilesList()", default(mpnLogMsgType), ex);
            }

            return files;
        }

        public override string GetSummary()
        {
            StringBuilder str = new StringBuilder();
            str.Append(string.Format("<p><font size='3' face='verdana' color='maroon'><b>{0} Summary</b></font></p><font size='2' face='verdana'>", Name));
            try
            {
                // The range starts at the current time and 1970, so with no files the summary
                // reads from today to Jan 1, 1970.
                DateTime dateEarliest = DateTime.Now;  //get todays date
                DateTime dateLatest = DateTime.Parse("1/1/1970");
                List<int> seasons = new List<int>();
                int count = 0;
                List<DateTime> listDate = new List<DateTime>();
                List<string> farmNames = new List<string>();
                foreach (ApplicationCardFile card in Files)
                {
                    if (card.Date < dateEarliest)
                    {
                        dateEarliest = card.Date;
                    }
                    if (card.Date > dateLatest)
                    {
                        dateLatest = card.Date;
                    }
                    // Only selected files add to the count and the listed dates, while the date
                    // range above spans every file, so "2 of 3 files selected" still shows all
                    // three dates in the range.
                    if (card.Selected)
                    {
                        count++;
                        listDate.Add(card.Date);
                    }
                    // Each season that parses to a positive integer is collected once; "0" and
                    // unparsable text are skipped, and years are listed only when more than one is
                    // found.
                    if (card.Season != null)
                    {
                        int seasonInt = 0;
                        int.TryParse(card.Season, out seasonInt);
                        if ((seasonInt > 0) && (!seasons.Contains(seasonInt)))
                        {
                            seasons.Add(seasonInt);
                        }
                    }
                }

                str.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>",
                    Files.Count, dateEarliest, dateLatest));

                if (seasons.Count > 1)
                {
                    str.Append("<p>Multiple years of data were found on the card:");
                    str.Append("<ul>");
                    foreach (int year in seasons)
                    {
                        str.Append(string.Format("<li>{0}</li>", year));
                    }
                    str.Append("</ul></p>");
                }

                str.Append(string.Format("<p>{0} of {1} files selected", count, Files.Count));

                if (farmNames.Count > 1)
                {
                    str.Append(string.Format("<p>This card contains the data for the growers listed below:"));

                    str.Append("<ul>");
                    foreach (string name in farmNames)
                    {
                        str.Append(string.Format("<li>{0}</li>", name));
                    }
                    str.Append("</ul></p>");
                }

                str.Append("<p>Individual file dates are listed below:");
                str.Append("<ul>");
                foreach (DateTime date in listDate)
                {
                    str.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", date));
                }
                str.Append("</ul>");

                str.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup> &copy 2014</font></i></p>");
            }
            catch { } //prevents things like div by 0 etc from disturbing the summary    

            // If an exception occurs, the HTML ends early and the partial text is returned.
            return str.ToString();

        }

        /// <summary>
        /// Copies each selected file into the raw folder of an archive set, grouped by task
        /// "Application" and season, and returns the sets it used in the result.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
        {
            mpnCallbackForwarder provider = new mpnCallbackForwarder(callback);

            var result = new mpnArchiveResult(archive);
            ArchiveDataSet.ArchiveSetRow archiveSet = null;

            provider.ShowProgress(0, Files.Count, "Copying files");

            foreach (mpnCardFile file in Files)
            {
                if (file.Selected)
                {
                    string season = file.Season;
                    string taskName = "Application";

                    // Progress advances once per selected file; a false return from Increment
                    // stops the loop, and the sets built so far are still returned.
                    if (!provider.Increment())
                    {
                        break;
                    }

                    try
                    {
                        string fileName = Path.GetFileName(file.FullPath);

                        // With onlyNewData, a file whose name the archive already holds under this
                        // manager's key is skipped.
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
                        {
                            var existingDataFiles = new ArchiveDataSet.DataFileRow[] { };
                            bool usingNewFile = false;

                            // The last set for this task and season is reused unless it exceeds 10
                            // × 1024 KB or holds 20 or more data files; for example, a set at
                            // 10,300 KB or with 20 files forces a new one.
                            archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);

                            if (archiveSet != null)
                            {
                                existingDataFiles = archiveSet.GetDataFileRows();
                                int count = 0;
                                if (existingDataFiles != null)
                                {
                                    count = existingDataFiles.Length;
                                }
                                if (!usingNewFile && archiveSet.DataSize_kb > (10 * 1024))
                                {
                                    usingNewFile = true;
                                }

                                if (!usingNewFile && count >= 20)
                                {
                                    usingNewFile = true;
                                }
                            }

                            if (archiveSet == null || usingNewFile)
                            {
                                // A new set is stamped with the comment, season, task and the
                                // selected file keys, then added to the result so the next file
                                // can find it.
                                archiveSet = archive.CreateArchiveSet(CardManager.Key, null, CardManager.Name, CardManager.Version, "FieldOps");

                                archiveSet.Comment = comment;
                                archiveSet.Season = season;
                                archiveSet.TaskName = taskName;
                                archiveSet.WriteContent(Key, GetSelectedFileKeys(), cropYear);

                                result.ArchiveSets.Add(archiveSet);
                            }

                            // Keeps the file's folder relative to the card root: with BaseFolder
                            // "E:\cards", the path "E:\cards\123\a.dat" gives "123". A root such
                            // as "E:\" already ends in a separator, so nothing extra is skipped.
                            string subDir = (BaseFolder.Length > 3)
                                ? Path.GetDirectoryName(file.FullPath.Substring(BaseFolder.Length + 1))
                                : Path.GetDirectoryName(file.FullPath.Substring(BaseFolder.Length));

                            string archiveSetFolder = Path.Combine(archiveSet.RawFolder, subDir);
                            System.IO.Directory.CreateDirectory(archiveSetFolder);

                            //copy the original field data file to the archive dataset raw data folder
                            string archiveFile = Path.Combine(archiveSetFolder, file.Name);
                            File.Copy(file.FullPath, archiveFile, true);

                            // The archive entry name joins the file name and the MD5 of the source
                            // file; the size here is truncated to whole KB, unlike the rounded
                            // "Size" property.
                            string md5 = new mpnMD5HashCalculator().GetMD5HashFromFile(file.FullPath);
                            var sizeKB = (int)(new FileInfo(file.FullPath).Length / 1024);
                            archiveSet.AddFile(fileName + "_" + md5, sizeKB);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Precision Planting Application Archive: " + ex.Message);
                        // A failed file is logged and, when a set is at hand, recorded on it as a
                        // warning; the loop then moves on to the next file.
                        if (archiveSet != null)
                        {
                            result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {ex.Message}", "");
                        }
                    }
                }
            }

            provider.EndProgress();

            return result;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            // Delegates to the base ProcessStandardCard with this reader's logger, its labels and
            // the manager key.
            return base.ProcessStandardCard(logger, callback, "Precision Planting", "Gen1-2", CardManager.Key);
        }

        /// <summary>
        /// Lazily yields one read result per selected file, and nothing is read until the caller
        /// enumerates. Reading relies on _device, which was set up when Files was built.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            foreach (ApplicationCardFile file in Files)
            {
                if (file.Selected)
                {
                    string fileKey = file.Key;
                    string fileName = file.FileInfo.FullName;

                    mpnFieldOpsCardFileReadResult result = new mpnFieldOpsCardFileReadResult();
                    result.FileName = fileName;
                    result.FileKey = fileKey;

                    this.OnReport(cb, FileName, fileName, result.ReportState());
                    try //for file reading errors
                    {
                        mpnOpRegionRow opRegion = null;

                        Guid hostProductID;
                        string context;
                        // When the device returns no task data, or reading throws, the result is
                        // still yielded with no OpRegion, so every selected file gets a result.
                        var taskData = _device.Read(file.Key, out hostProductID, out context);
                        if (taskData != null)
                        {
                            var reader = new TorraNor.LandeFen.CardManager.PrecisionPlanting.mpnPPTaskFodReader456(); //will still process LRB files
                            opRegion = reader.ReadOpRegion(new mpnTaskDataSetAdapter(), taskData, null);
                        }

                        if (opRegion != null)
                        {
                            Common.Patch1970StartDates(opRegion);

                            //remove garbage that's duplicated in multiple files for same job
                            RemoveExtraneousSensors(opRegion);

                            result.OpRegion = opRegion;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and reported as ExceptionReadingFile for this file,
                        // then the result is yielded and the next file follows.
                        logger.ErrorFormat("Unable to read file {0}", ex.Message);

                        this.OnReport(cb, FileName, fileName, "Unable to read Precision Planting file.", mpnProcessingProblemType.ExceptionReadingFile);
                    }

                    yield return result;
                }
            }
        }

        /// <summary>
        /// Drops sensors and components that repeat data. Any component whose name contains
        /// "Variable Rate Drive" is removed with its sensors. A top-level component's sensor is
        /// removed when one of its children has a sensor of the same classification with duration
        /// values. Keys are gathered first and removed afterwards, so no collection changes while
        /// it is being enumerated.
        /// </summary>
        private void RemoveExtraneousSensors(mpnOpRegionRow opRegion)
        {
            HashSet<Guid> lstOfComponentToRemove = new HashSet<Guid>();
            HashSet<Guid> lstOfSensorsToRemove = new HashSet<Guid>();

            // remove Variable Rate Drive components and their sensors
            foreach (var c in opRegion.ComponentUses.Where(c => c.Name.Contains("Variable Rate Drive")))
            {
                lstOfComponentToRemove.Add(c.Key);
                foreach (var s in c.GetSensorUses())
                {
                    lstOfSensorsToRemove.Add(s.Key);
                }
            }

            //Sensors with values on a top level component may be repeated on its child components
            //We need to identify these duplicated sensors on the top level component and remove them
            foreach (var component in opRegion.ComponentUses.Where(c => c.Parent == null)) //only for the top level component
            {
                //identify the sensors that have values
                foreach (var sensorUse in component.GetSensorUses().Where(s => s.GetSensorValues(mpnSensorType.Duration).Count > 0))
                {
                    foreach (var childComponent in component.GetChildComponentUses())
                    {
                        // Example: a top-level planter and a row-unit child both carry a sensor of
                        // one classification with duration values; the planter's copy is removed
                        // and the child's is kept. The HashSet ignores repeats when several
                        // children match.
                        if (childComponent.GetSensorUses().Any(s => s.Classification == sensorUse.Classification && s.GetSensorValues(mpnSensorType.Duration).Count > 0))
                        {
                            //remove the sensor if a child component has the same sensor with a value
                            lstOfSensorsToRemove.Add(sensorUse.Key);
                        }
                    }
                }
            }


            //Remove the sensors and components
            foreach (var sensorKey in lstOfSensorsToRemove)
            {
                opRegion.SensorUses.Remove(sensorKey);
            }
            foreach (var componentKey in lstOfComponentToRemove)
            {
                opRegion.ComponentUses.Remove(componentKey);
            }
        }
    }
}
