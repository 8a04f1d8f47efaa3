/*
 * Finds ISO 11783 task data sets (folders holding a TaskData.xml) below a card folder and turns
 * each logged task read by the ADAPT ISOv4 plugin into an ISOCardFile. It also copies, splits and
 * repairs those task sets on disk. Reading runs from GetFileList through CacheADAPTData to one
 * card file per LoggedData, each tagged with the task controller manufacturer and version read
 * straight from the XML root. SplitData and Archive both copy one task at a time through
 * CopyFiles, size it by its timelog binaries, and then run PatchCardFile on copies whose source
 * matches a patch rule. Patches rewrite XML in place through PatchXMLFile, while PatchADAPTData
 * adjusts the in-memory models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using AgGateway.ADAPT.ISOv4Plugin;
using AgGateway.ADAPT.ISOv4Plugin.ExtensionMethods;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class ISOCardReader : ADAPTCardReader
    {
        public ISOCardReader(string baseFolder, mpnCardManager manager, IPlugin plugin, ADAPTResourceFactory resourceFactory, mpnCardOptions options = null)
            : base(baseFolder, manager, _key, plugin, resourceFactory, options)
        {
            // SplitData falls back to this size whenever no size in megabytes is passed to it.
            SplitDefinition = new SplitParameters()
            {
                DataSizeMB = 10 //MB
            };
            // HasData is true as soon as a TaskData.xml exists anywhere below baseFolder, before
            // the plugin has read anything.
            HasData = FindData(baseFolder).Any();
        }

        /// <summary>
        /// Returns baseFolder first if it holds TaskData.xml directly, then every subfolder at any
        /// depth that does, in the order Directory.GetDirectories lists them. A tree with no match
        /// gives an empty list, and a missing baseFolder makes GetDirectories throw, which
        /// GetFileList avoids by checking Directory.Exists first.
        /// </summary>
        protected override IEnumerable<string> GetCardLocations(string baseFolder)
        {
            List<string> cardLocations = new List<string>();

            if (DirectoryContainsTaskData(baseFolder))
            {
                cardLocations.Add(baseFolder);
            }

            foreach (string directory in Directory.GetDirectories(baseFolder, "*", SearchOption.AllDirectories))
            {
                if (DirectoryContainsTaskData(directory) )
                {
                    cardLocations.Add(directory);
                }
            }

            return cardLocations;
        }

        /// <summary>
        /// Only the folder's own files are checked, and the name match ignores case, so
        /// taskdata.xml also counts.
        /// </summary>
        private static bool DirectoryContainsTaskData(string directory)
        {
            return Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                    .Any(f =>
                        Path.GetFileName(f).Equals("TaskData.xml", StringComparison.OrdinalIgnoreCase)
                    );
        }

        /// <summary>
        /// A new Properties object is built on every read, and these two settings are handed to the
        /// plugin along with the card data.
        /// </summary>
        protected override Properties PluginProperties
        {
            get
            {
                var properties = new Properties();
                properties.SetProperty("MergeSingleBinsIntoBoom", "true");
                properties.SetProperty("SpatialRecordDeferredExecution", "true");
                return properties;
            }
        }

        /// <summary>
        /// Loads the whole file on every call and returns the root's TaskControllerManufacturer
        /// attribute, or the fixed fallback text when the attribute is absent.
        /// </summary>
        private static string GetTaskControllerManufacturer(String taskDataXML)
        {           
            return GetTaskDataNodeFromFile(taskDataXML).Attributes["TaskControllerManufacturer"]?.InnerText ?? "Unknown ISOXML";
        }

        /// <summary>
        /// Follows the same pattern for the version attribute; a root element with another name
        /// gives a null node here, and the attribute access then throws.
        /// </summary>
        private static String GetTaskControllerVersion(String taskDataXML)
        {
            return GetTaskDataNodeFromFile(taskDataXML).Attributes["TaskControllerVersion"]?.InnerText ?? "Unknown Version";
        }

        /// <summary>
        /// The manufacturer text is compared exactly and case-sensitively with three known values;
        /// any other text, including the fallback for a missing attribute, yields
        /// ISOImplementation.Generic. The result drives the split, archive and patch rules
        /// elsewhere in this class.
        /// </summary>
        private static ISOImplementation GetManufacturerImplementation(String taskDataXML)
        {
            var tcManufacturer = GetTaskControllerManufacturer(taskDataXML);
            switch (tcManufacturer)
            {
                case "Kinze Manufacturing":
                    return ISOImplementation.Kinze;
                case "CNH Industrial N.V.":
                    return ISOImplementation.CNH;
                case "CLAAS":
                    return ISOImplementation.Claas;
                default:
                    return ISOImplementation.Generic;
            }
        }

        /// <summary>
        /// With breakOnAny the list is returned as soon as one card file is built, so the result
        /// then holds at most one entry.
        /// </summary>
        protected override mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            mpnCardFiles cardFiles = CreateCardFiles();
            try
            {
                // Any exception inside this block is logged and the files gathered so far are
                // returned, so a failure in one card folder also drops every folder after it.
                if (Directory.Exists(baseFolder) && FindData(baseFolder).Any())
                {
                    var cardLocations = GetCardLocations(baseFolder);
                    foreach (string cardLocation in cardLocations)
                    {
                        // Folders that the plugin rejects are skipped without logging.
                        if (_plugin.IsDataCardSupported(cardLocation, null))
                        {
                            // CacheADAPTData fills _cachedAdaptRead, whose third item holds the
                            // models read from this location; that item is read right after, so
                            // the two steps must stay in this order.
                            CacheADAPTData(cardLocation);

                            foreach (var dataModel in _cachedAdaptRead.Item3)
                            {
                                // The catalog description is used as the path of the TaskData.xml
                                // behind this model, and each of the three helpers below loads
                                // that file again.
                                var taskDataXML = dataModel.Catalog.Description;
                                var isoManufacturer = GetManufacturerImplementation(taskDataXML);
                                var tcManufacturer = GetTaskControllerManufacturer(taskDataXML);
                                var tcVersion = GetTaskControllerVersion(taskDataXML);

                                foreach (var loggedData in dataModel.Documents.LoggedData)
                                {
                                    var fileKey = GetFileKey(loggedData, dataModel, cardLocation);
                                    var fileLocation = GetFileLocation(loggedData, dataModel, cardLocation);

                                    var cardFile = CreateADAPTCardFile(fileKey, fileLocation, cardLocation, loggedData, dataModel, ResourceFactory);
                                    // Brand and model keep the raw root attributes, while
                                    // Implementation carries the mapped enum that later steps
                                    // test; the cast holds because CreateADAPTCardFile builds an
                                    // ISOCardFile.
                                    cardFile.MonitorBrand = tcManufacturer;
                                    cardFile.MonitorModel = tcVersion;
                                    ((ISOCardFile)cardFile).Implementation = isoManufacturer;
                                    cardFiles.Add(cardFile);
                                    if (breakOnAny)
                                    {
                                        return cardFiles;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + ex.Message, mpnLogMsgType.General, ex);
            }
            return cardFiles;
        }

        protected override string GetFileKey(LoggedData loggedData, ApplicationDataModel model, string cardLocation)
        {
            // The key is the card folder relative to BaseFolder with '/' separators and no
            // trailing slash, then ':' and the first unique id starting with "TSK". A card at
            // BaseFolder\Card1 with unique id TSK3 gives "Card1:TSK3"; with no such id the key
            // ends in ':'.
            var prefix = PathExtensions.GetRelativePath(BaseFolder, cardLocation).Replace(Path.DirectorySeparatorChar, '/').TrimEnd('/');
            var taskId = loggedData.Id.UniqueIds.FirstOrDefault(i => i.Id.StartsWith("TSK"));

            return $"{prefix}:{taskId?.Id}";
        }

        protected override IEnumerable<string> FindData(String baseFolder)
        {
            // Every file named TaskData.xml in any case that the base EnumerateValidFiles yields,
            // sorted by full path, so callers that take First() get a stable pick.
            return EnumerateValidFiles(baseFolder, "*.*", SearchOption.AllDirectories)
                .Where(f =>
                    Path.GetFileName(f).Equals("taskdata.xml", StringComparison.OrdinalIgnoreCase)
                )
                .OrderBy(filename => filename);
        }


        public override bool CanSplitData => true;

        /// <summary>
        /// Splits a card into numbered folders 0, 1, 2 and so on under outputDirectory, each with a
        /// TASKDATA copy holding the shared XML files plus only the timelogs and grids of the tasks
        /// placed there. Tasks are packed in document order until the running total of their
        /// timelog .bin sizes passes the limit in megabytes.
        /// </summary>
        public override List<String> SplitData(String sourceDataLocation, String outputDirectory, Double? splitSizeInMB = null, Int32? splitFilesCount = null)
        {
            // bytesWritten and fileCounter are not reset between TaskData files, so folder numbers
            // stay unique across every source set.
            Int64 bytesWritten = 0;
            Int32 fileCounter = 0;
            List<String> outputFolders = new List<String>();

            foreach (var taskDataXml in FindData(sourceDataLocation))
            {
                var manufacturer = GetManufacturerImplementation(taskDataXml);

                // This is reset for each TaskData.xml, so each source set starts a fresh folder
                // and no folder mixes two sets.
                String currentFileOfType = null;
                String currentSplitGuid = null;

                var taskIdentifiers = GetTaskNodes(taskDataXml);

                //within a timelog data type, we need to keep logs in the same session together; Kinze won't read split sessions
                foreach (var taskNode in taskIdentifiers)
                {
                    // A TSK's A attribute identifies it for the size and copy helpers, and its E
                    // attribute is compared with the previous task's value so that one session
                    // stays together.
                    var taskIdentifier = taskNode.Attributes["A"].Value;
                    var sessionGuid = taskNode.Attributes["E"]?.Value;

                    bytesWritten += GetTaskSizeInBytes(taskDataXml, taskIdentifier);

                    // By precedence this means: no folder yet, or over the limit and not a
                    // same-session task of the implementation that keeps sessions whole. With the
                    // default 10 MB the limit is 10 × 1024 × 1024 = 10,485,760 bytes, so tasks of
                    // 4, 4 and 4 MB run 4, 8 (kept), 12 (new folder, total reset to 4).
                    if (currentFileOfType == null || bytesWritten > (splitSizeInMB ?? SplitDefinition.DataSizeMB) * 1024 * 1024 && !(manufacturer == ISOImplementation.Kinze && sessionGuid == currentSplitGuid))
                    {
                        currentFileOfType = Path.Combine(outputDirectory, (fileCounter++).ToString());
                        // The total restarts at the size of the task that opened the folder, so
                        // that task's bytes count toward the new folder and not the old one.
                        bytesWritten = GetTaskSizeInBytes(taskDataXml, taskIdentifier);
                        
                        Directory.CreateDirectory(currentFileOfType);
                        outputFolders.Add(currentFileOfType);
                    }

                    // Overwriting is needed because every task copied into the same folder brings
                    // the shared XML files again.
                    CopyFiles(currentFileOfType, taskDataXml, taskIdentifier, true);
                    // The session is recorded even when no split happened, so a run of
                    // same-session tasks stays in one folder.
                    currentSplitGuid = sessionGuid;
                }
            }

            // Patching waits until all copying is done and is judged on each folder's own copied
            // TaskData.xml, so a patch sees that folder's full file set.
            foreach (var outputFolder in outputFolders)
            {
                var taskDataFilePath = FindData(outputFolder).First();
                if (DataNeedsPatching(taskDataFilePath))
                {
                    PatchCardFile(taskDataFilePath, outputFolder);
                }
            }
            return outputFolders;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            // Hands processing to the base class's single-file-type path unchanged.
            return ProcessOneFileType(callback);
        }

        protected override ADAPTCardFile CreateADAPTCardFile(String key, String fileLocation, String cardLocation, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
        {
            // The catalog description is stored as the card file's TaskData.xml path, and the
            // first TSK-prefixed unique id becomes its task identifier, which is null when there
            // is none.
            var taskId = data.Id.UniqueIds.FirstOrDefault(i => i.Id.StartsWith("TSK"));

            return new ISOCardFile(key, cardLocation, data, model, resourceFactory, model.Catalog.Description, taskId?.Id, this);
        }

        /// <summary>
        /// Adds the selected card files to archive sets grouped by operation name and season. A new
        /// set is started when none exists or the current one should be split, and the raw folders
        /// of sets that received files are then patched. A failure on one file is logged and the
        /// loop moves on to the next.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, String comment, Int32? cropYear, Boolean disableSplitting = false)
        {
            var progress = new mpnCallbackForwarder(callback);
            var archiveResult = new mpnArchiveResult(archive);
            // Maps each archive set that received a file in this run to the first source
            // TaskData.xml copied into it; only these sets are checked for patching afterwards.
            var archivesToCheck = new Dictionary<Guid, String>();

            //This next var is only for keeping track of the prev file's attributes in order to determine when a new archive is needed
            String previousFilename = null;
              
            foreach (var currentFile in Files.Where(file => file.Selected).Cast<ISOCardFile>())
            {
                try
                {
                    // When Increment returns false the loop ends, but the patch pass below still
                    // runs for the sets already filled.
                    if (!progress.Increment())
                    {
                        break;
                    }

                    var currentFileFieldName = currentFile.FieldName;
                    // With onlyNewData, a file whose key the archive already holds for this card
                    // manager is skipped, but previousFilename is still updated for it.
                    if (!onlyNewData || !archive.HasFile(CardManager.Key, currentFile.Key))
                    {
                        // One implementation always files its data under "Seeding"; the others use
                        // the enum name of the file's operation type.
                        var op = (currentFile.Implementation == ISOImplementation.Kinze ? "Seeding" : Enum.GetName(typeof(OperationTypeEnum), currentFile.OperationType));
                        var archiveSetRow = archiveResult.ArchiveSets.FindLastByTaskNameAndSeason(op, currentFile.Season);

                        //start a new archive if we don't have one, or if we need to split because of size, or if it's new Kinze data and a new field was created
                        if (archiveSetRow == null || !disableSplitting && ShouldSplitArchive(archiveSetRow) && (currentFile.Implementation != ISOImplementation.Kinze || previousFilename != currentFileFieldName))
                        {
                            // By precedence the condition above reads: no set yet, or splitting
                            // allowed and ShouldSplitArchive agrees and either another
                            // implementation or a field name that differs from the previous file.
                            // So the session-keeping implementation keeps adding files of the same
                            // field to a full set.
                            archiveSetRow = CreateArchiveSet(archive, currentFile, cropYear, op, comment);
                            archiveResult.ArchiveSets.Add(archiveSetRow);
                        }

                        // A key already in this set is only logged, so running again over the same
                        // selection adds no duplicates.
                        if (!archiveSetRow.ContainsFile(archiveSetRow.ArchiveSetKey, currentFile.Key))
                        {
                            CopyArchivedFiles(currentFile, archiveSetRow, currentFile.Key);

                            // Only the first TaskData.xml per set is kept, and the later files of
                            // that set are judged by it.
                            if (!archivesToCheck.ContainsKey(archiveSetRow.ArchiveSetKey))
                            {
                                archivesToCheck.Add(archiveSetRow.ArchiveSetKey, currentFile.TaskDataFilePath);
                            }
                            
                            _logger.Debug($"Adding file to archiveSet {archiveSetRow.ArchiveSetKey}: fileKey = '{currentFile.Key}', filePath = '{currentFile.FullPath}'");
                            // The size is recorded in whole kilobytes of the task's timelog
                            // binaries, rounded down, so 5,000 bytes become 4.
                            var taskBinarySize = GetTaskSizeInBytes(currentFile.TaskDataFilePath, currentFile.TaskIdentifier);
                            archiveSetRow.AddFile(currentFile.Key, (int)(taskBinarySize / 1024));
                        }
                        else
                        {
                            _logger.Warn($"Skipping file already added to archiveSet: '{currentFile.FullPath}'");
                        }
                    }

                    previousFilename = currentFileFieldName;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message, ex);
                }
            }

            // Walks every row of the archive's table, not only the ones in archiveResult, and
            // keeps those that received files in this run.
            foreach (ArchiveDataSet.ArchiveSetRow archiveSetRow in archive.ArchiveSet.Rows)
            {
                if (!archivesToCheck.ContainsKey(archiveSetRow.ArchiveSetKey))
                {
                    continue;
                }
                
                var taskDataFile = archivesToCheck[archiveSetRow.ArchiveSetKey];

                // The need to patch is judged on the source TaskData.xml, but the patch is applied
                // to the copy that FindData finds under the set's RawFolder.
                if (!DataNeedsPatching(taskDataFile))
                {
                    continue;
                }
                
                PatchCardFile(FindData(archiveSetRow.RawFolder).First(), archiveSetRow.RawFolder);
            }

            progress.EndProgress();
            return archiveResult;
        }

        /// <summary>
        /// Searches only the folder's own files for the exact name prefix.suffix, ignoring case,
        /// and returns null when there is none.
        /// </summary>
        private static string GetTaskConstituentFile(string taskDataDirectory, string prefix, string suffix)
        {
            return Directory.GetFiles(taskDataDirectory, "*.*", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(f =>
                    Path.GetFileName(f).Equals($"{prefix}.{suffix}", StringComparison.OrdinalIgnoreCase)
                );
        }

        private static long GetTaskSizeInBytes(string taskDataXML, string taskIdentifier)
        {
            // Adds up the lengths of the task's timelog .bin files next to the TaskData.xml;
            // timelogs without a binary are skipped, an unknown task gives 0, and grid binaries
            // are not counted.
            return GetTimelogsForTask(taskDataXML, taskIdentifier)
                .Select(f => GetTaskConstituentFile(Path.GetDirectoryName(taskDataXML), f, "bin"))
                .Where(f => f != null)
                .Sum(timeLogBinary => new FileInfo(timeLogBinary).Length);
        }
        protected override String CopyArchivedFiles(mpnCardFile file, ArchiveDataSet.ArchiveSetRow archiveSet, String fileKey)
        {
            // Copies the task into the set's RawFolder and returns that folder as the location of
            // the archived data.
            var isoFile = (ISOCardFile)file;

            CopyFiles(archiveSet.RawFolder, isoFile.TaskDataFilePath, isoFile.TaskIdentifier, true);
            
            return archiveSet.RawFolder;
        }

        /// <summary>
        /// Creates outputFolder\TASKDATA and copies every top-level .xml whose name does not start
        /// with TLG, then the task's own timelogs and grids. With TLG00001 and TLG00002 on disk and
        /// only TLG00001 listed under the task, only TLG00001.xml and TLG00001.bin are copied.
        /// </summary>
        private static void CopyFiles(string outputFolder, string taskDataFile, string taskIdentifier, bool overwrite)
        {
            var taskDataDirectory = Path.GetDirectoryName(taskDataFile);
            
            var outputTaskDataFolder = Path.Combine(outputFolder, "TASKDATA");
            Directory.CreateDirectory(outputTaskDataFolder);

            var taskDataFiles = Directory.GetFiles(taskDataDirectory, "*", SearchOption.TopDirectoryOnly)
                .Where(f => 
                    !Path.GetFileName(f).StartsWith("TLG", StringComparison.OrdinalIgnoreCase) 
                    && Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase));

            foreach (var file in taskDataFiles)
            {
                var dest = Path.Combine(outputTaskDataFolder, Path.GetFileName(file));
                File.Copy(file, dest, overwrite);    
            }
            
            var timelogIds = GetTimelogsForTask(taskDataFile, taskIdentifier);
            foreach (var timelogId in timelogIds)
            {
                string timelogXml = GetTaskConstituentFile(taskDataDirectory, timelogId, "xml");
                string timelogBinary = GetTaskConstituentFile(taskDataDirectory, timelogId, "bin");

                // A timelog is copied only when both its .xml and its .bin exist.
                if (timelogXml != null && timelogBinary != null)
                {
                    File.Copy(timelogXml, Path.Combine(outputTaskDataFolder, Path.GetFileName(timelogXml)), overwrite);
                    File.Copy(timelogBinary, Path.Combine(outputTaskDataFolder, Path.GetFileName(timelogBinary)), overwrite);
                }
            }
            
            var gridIds = GetGridsForTask(taskDataFile, taskIdentifier);
            foreach (var gridId in gridIds)
            {
                // The grid named by each GRD G attribute is copied as its binary only.
                string gridBinary = GetTaskConstituentFile(taskDataDirectory, gridId, "bin");

                if (gridBinary != null)
                {
                    File.Copy(gridBinary, Path.Combine(outputTaskDataFolder, Path.GetFileName(gridBinary)), overwrite);
                }
            }
        }

        private static XmlNode GetTaskDataNodeFromFile(String taskDataFile)
        {
            // Setting XmlResolver to null keeps the load from resolving external resources such as
            // a DTD; the method returns null when the root element has another name.
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(taskDataFile);

            return doc.SelectSingleNode("ISO11783_TaskData");
        }

        private static IEnumerable<String> GetGridsForTask(String taskDataFile, String taskIdentifier)
        {
            var task = GetTaskNode(taskDataFile, taskIdentifier);
            if (task != null)
            {
                // Returns the G attribute of each GRD child of the task, or an empty list when the
                // task is not found.
                return task.SelectNodes("GRD")?.Cast<XmlNode>()?.Select(n => n.GetXmlAttribute("G"));
            }
            return new List<String>();
        }

        private static IEnumerable<String> GetTimelogsForTask(String taskDataFile, String taskIdentifier)
        {
            var task = GetTaskNode(taskDataFile, taskIdentifier);
            if (task != null)
            { 
                // Returns the A attribute of each TLG child, which names one timelog's files, or
                // an empty list when the task is not found.
                return task.SelectNodes("TLG")?.Cast<XmlNode>()?.Select(n => n.Attributes["A"].Value);
            }
            return new List<String>();
        }

        private static List<XmlNode> GetTaskNodes(String taskDataFile)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(taskDataFile);

            // Returns the root's direct TSK children. Only when there are none does it follow XFR
            // references whose A starts with TSK, load the first matching .xml file in the same
            // folder, and collect the TSK nodes under its XFC root; if no matching file exists,
            // First throws.
            var foundNodes = doc.SelectSingleNode("ISO11783_TaskData").SelectNodes("TSK").Cast<XmlNode>().ToList();

            if (foundNodes.Count == 0)
            {
                var externalSourceIds = doc.SelectSingleNode("ISO11783_TaskData").SelectNodes("XFR")
                    .Cast<XmlNode>()
                    .Select(n => n.Attributes["A"].Value)
                    .Where(a => a.StartsWith("TSK"));

                var dataFolder = new FileInfo(taskDataFile).DirectoryName;
                foreach (var xfrId in externalSourceIds)
                {
                    var xmlFile = Directory.GetFiles(dataFolder, xfrId + ".*").First(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase));
                    doc = new XmlDocument { XmlResolver = null };
                    doc.Load(xmlFile);
                    foundNodes.AddRange(doc.SelectSingleNode("XFC").SelectNodes("TSK").Cast<XmlNode>().ToList());
                }
            }

            return foundNodes;
        }

        private static XmlNode GetTaskNode(String taskDataFile, String taskIdentifier)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(taskDataFile);

            // Returns the TSK whose A attribute equals taskIdentifier, or null, and reloads the
            // file through GetTaskNodes on every call.
            return GetTaskNodes(taskDataFile).Cast<XmlNode>().FirstOrDefault(n => n.Attributes["A"].Value == taskIdentifier);
        }

        private static Boolean DataNeedsPatching(String taskDataFile)
        {
            try
            {
                var isoManufacturer = GetManufacturerImplementation(taskDataFile);

                var rootNode = GetTaskDataNodeFromFile(taskDataFile);
                // True for the session-keeping implementation or when any DVC directly under the
                // root matches DeviceNeedsPatching; any exception, such as an unreadable file,
                // counts as no patch needed.
                return isoManufacturer == ISOImplementation.Kinze || rootNode.SelectNodes("DVC").Cast<XmlNode>().Any(dvc => DeviceNeedsPatching(dvc));
            }
            catch
            {
                return false;
            }
        }

        private static Boolean DeviceNeedsPatching(XmlNode dvcNode)
        {
            var dvcBrand = dvcNode.GetXmlAttribute("B");
            // An exact, case-sensitive match of the DVC's B attribute against one brand value;
            // PatchKrone is the matching repair.
            return dvcBrand == "KRONE Haecksler";
        }

        protected override void PatchADAPTData(IList<ApplicationDataModel> sourceData)
        {
            // Operation types are corrected for every logged data first, so the single-pass
            // grouping that follows sees the corrected types.
            foreach (var targetModel in sourceData)
            {
                foreach (var targetLoggedData in targetModel.Documents.LoggedData)
                {
                    PatchOperationTypes(targetLoggedData, targetModel);

                    //Kinze's single pass configurations are tricky:
                    //*different implements are present and active, but only one instance of a(ny) implement is recorded at a time.
                    //*In these cases the operation datas are the same, but the card recorded the data with different dvc/det ids
                    if (GetManufacturerImplementation(targetModel.Catalog.Description) == ISOImplementation.Kinze)
                    {
                        PatchKinzeSinglePass(targetLoggedData, targetModel);
                    }
                }
            }
        }

        private static void PatchOperationTypes(LoggedData targetLoggedData, ApplicationDataModel model)
        {
            //When multiple products are selected at the same time, the card manager assigns Seeding operation to each.
            //Overwrite opType for those that are not varieties.
            var seedingOperations = targetLoggedData.OperationData
                .Where(od => od.OperationType == OperationTypeEnum.Seeding
                             && od.CoincidentOperationDataIds.Any());

            // seedingOperations is a deferred query that is evaluated again at each Count and
            // FirstOrDefault, so an operation set to None below drops out of later lookups. Only
            // seeding operations that have coincident operations count, and the patch needs at
            // least two of them.
            if (seedingOperations.Count() > 1)
            {
                var uniqueOps = new List<OperationData>();
                foreach (var seedingOperation in seedingOperations)
                {
                    // Only the first product id is used, and an operation without products is
                    // never kept.
                    int? productId = seedingOperation.ProductIds.Any() ? (int?)seedingOperation.ProductIds.First() : null;
                    if (productId != null)
                    {
                        var product =
                            model.Catalog.Products.First(p => p.Id.ReferenceId == productId.Value);

                        //uniqueOps lets us know whether any real seed was applied during this seeding pass
                        if (product is CropVarietyProduct 
                            || product.Category == CategoryEnum.BioenergyGrain 
                            || product.ProductType == ProductTypeEnum.Grain)
                        {
                            // An operation is kept when its product is a crop variety, bioenergy
                            // grain or grain.
                            uniqueOps.Add(seedingOperation);
                        }
                    }
                }

                //No real products were ever used - just leave it alone. Else, overwrite the other bogus seeding ops that were incorrectly stamped
                if (uniqueOps.Any() && uniqueOps.Count() != seedingOperations.Count())
                {
                    // For example, seeding operations A, B and C are coincident and only A's
                    // product is a variety: uniqueOps is [A], 1 ≠ 3, so B and C, listed in A's
                    // coincident ids, become None. If every operation qualifies or none does,
                    // nothing changes.
                    foreach (var nonVarietyOp in uniqueOps)
                    {
                        foreach (var coincidentId in nonVarietyOp.CoincidentOperationDataIds)
                        {
                            var coincidentOp = seedingOperations.FirstOrDefault(od => od.Id.ReferenceId == coincidentId);
                            if (coincidentOp != null && coincidentOp.OperationType == OperationTypeEnum.Seeding && !uniqueOps.Contains(coincidentOp))
                            {
                                coincidentOp.OperationType = OperationTypeEnum.None;
                            }
                        }
                    }
                }
            }
        }

        private static void PatchKinzeSinglePass(LoggedData targetLoggedData, ApplicationDataModel model)
        {
            var conglomeratedSpatialOps = new List<OperationData>();
            // For each target operation with spatial records, this finds operations in the model's
            // other logged data whose first record has the same timestamp and whose record count
            // is equal. Each match is linked both ways as coincident and moved into the target.
            // Target operations without spatial records are not kept in the new list.
            var targetSpatialDatas = targetLoggedData.OperationData.Where(tod => tod.GetSpatialRecords.Invoke().Any()).ToList();

            foreach (var targetSpatialOperation in targetSpatialDatas)
            {
                var referenceSpatialRecord = targetSpatialOperation.GetSpatialRecords.Invoke().First();

                // Matched operations leave their original logged data, so when that logged data is
                // later processed as a target, the moved operations are no longer in it.
                foreach (var otherLoggedData in model.Documents.LoggedData.Where(ld => ld.Id.ReferenceId != targetLoggedData.Id.ReferenceId))
                {
                    var matchOperationsToRemove = new List<Int32>();
                    foreach (var otherSpatialOperation in otherLoggedData.OperationData.Where(mod => mod.GetSpatialRecords.Invoke().Any()).ToList())
                    {
                        //Kinze's recording sharing doesn't always map 1:1 in operations
                        //CLAAS, for instance, will create new ops if speed changes
                        if (otherSpatialOperation.GetSpatialRecords.Invoke().First().Timestamp == referenceSpatialRecord.Timestamp &&
                            otherSpatialOperation.GetSpatialRecords.Invoke().Count() == targetSpatialOperation.GetSpatialRecords.Invoke().Count())
                        {
                            // For example, a target operation with 500 records starting at time t
                            // matches another log's operation with 500 records starting at t, but
                            // not one with 499.
                            conglomeratedSpatialOps.Add(otherSpatialOperation);
                            matchOperationsToRemove.Add(otherSpatialOperation.Id.ReferenceId);

                            targetSpatialOperation.CoincidentOperationDataIds.Add(otherSpatialOperation.Id.ReferenceId);
                            otherSpatialOperation.CoincidentOperationDataIds.Add(targetSpatialOperation.Id.ReferenceId);
                        }
                    }

                    // The remaining operations are reassigned as a deferred Where over the
                    // previous sequence.
                    otherLoggedData.OperationData = otherLoggedData.OperationData.Where(od => !matchOperationsToRemove.Contains(od.Id.ReferenceId));
                }
            }

            // Moved operations are placed after the target's own spatial operations.
            targetSpatialDatas.AddRange(conglomeratedSpatialOps);
            targetLoggedData.OperationData = targetSpatialDatas;
        }
        
        private static void PatchCardFile(String taskDataFile, String archivePath)
        {
            //Patch needs to be applied to the xml file, hence why we create a temporary directory to store the patch
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The temporary folder is created only when a file is rewritten, and it is always
            // removed. Any exception stops the remaining patches but leaves the files already
            // replaced in their new state.
            var isoManufacturer = GetManufacturerImplementation(taskDataFile);
            try
            {
                // The multi-step patch runs first, so the root node below is loaded from the file
                // as that patch left it.
                if (isoManufacturer == ISOImplementation.Kinze)
                {
                    PatchKinze(tempPath, archivePath, taskDataFile);
                }

                var rootNode = GetTaskDataNodeFromFile(taskDataFile);

                foreach (XmlNode dvc in rootNode.SelectNodes("DVC").Cast<XmlNode>())
                {
                    if (DeviceNeedsPatching(dvc))
                    {
                        // Each matching device writes the whole document again, so later devices
                        // include the changes of earlier ones.
                        PatchKrone(tempPath, archivePath, taskDataFile, rootNode, dvc);
                    }
                }
            }
            catch { } //if a patch fails, the data is left as it is
            finally
            {
                if (Directory.Exists(tempPath)) { Directory.Delete(tempPath, true); }
            }
        }

        private static void PatchKrone(String tempPath, String archivePath, String taskDataXmlFile, XmlNode rootNode, XmlNode dvc)
        {
            //When the third and fourth characters of the device's D attribute are "00", they are set to "12"
            var dvcClassA = dvc.Attributes["D"];
            // For example, a D value "AB00CD" becomes "AB12CD", while values with other characters
            // at those positions are left as they are.
            if (dvcClassA?.InnerText.Substring(2, 2) == "00")
            {
                var newChars = dvcClassA.InnerText.ToCharArray();
                newChars[2] = '1';
                newChars[3] = '2';

                dvcClassA.InnerText = new string(newChars);
            }

            //DETs with a type ("C") of 7 are changed to type 5
            var dvcDets = dvc.SelectNodes("DET").Cast<XmlNode>().Where(det => det.Attributes["C"]?.InnerText == "7");
            foreach (var dvcDet in dvcDets) { dvcDet.Attributes["C"].InnerText = "5"; }

            // The root's owner document carries both changes and replaces taskDataXmlFile in a
            // single write.
            PatchXMLFile(tempPath, taskDataXmlFile, rootNode.OwnerDocument);
        }
        
        private static void PatchKinze(string tempPath, string archivePath, string taskDataFile)
        {
            // The timestamp fix works in taskDataFile's folder, and the duplicate-id fix then
            // reads the TSK files under archivePath\TASKDATA. When both are the same folder, the
            // stripped "Z" lets DateTime.Parse in the second step read those times without
            // converting them to local time.
            PatchKinzeUTC(tempPath, new FileInfo(taskDataFile));
            PatchKinzeDuplicateDETs(tempPath, archivePath);
        }
        
        //We have seen Kinze section control datasets with faulty "Z" suffixes in UTC data
        private static void PatchKinzeUTC(String tempPath, FileInfo taskDataFileInfo)
        {
            // Only files in the TaskData.xml folder whose names start with TSK are opened, and
            // each is rewritten only when some ASP A or B value ended in "Z" and lost that last
            // character.
            var customerFiles = Directory.GetFiles(taskDataFileInfo.DirectoryName, "*.*").Where(f => Path.GetFileName(f).StartsWith("TSK", StringComparison.OrdinalIgnoreCase));

            foreach (var file in customerFiles)
            {
                var taskXML = new XmlDocument { XmlResolver = null };
                taskXML.Load(file);

                var taskNodeList = taskXML.SelectNodes("XFC//TSK");
                var foundPatchableData = false;

                foreach (XmlNode taskNode in taskNodeList)
                {
                    foreach (XmlNode panNode in taskNode.SelectNodes("PAN"))
                    {
                        foreach (XmlNode aspNode in panNode.SelectNodes("ASP"))
                        {
                            var aspNodeA = aspNode.GetXmlAttribute("A");
                            if (aspNodeA != null && aspNodeA.EndsWith("Z"))
                            {
                                aspNode.Attributes["A"].InnerText = aspNodeA.Substring(0, aspNodeA.Length - 1);
                                foundPatchableData = true;
                            }
                            var aspNodeB = aspNode.GetXmlAttribute("B");
                            if (aspNodeB != null && aspNodeB.EndsWith("Z"))
                            {
                                aspNode.Attributes["B"].InnerText = aspNodeB.Substring(0, aspNodeB.Length - 1);
                                foundPatchableData = true;
                            }
                        }
                    }
                }

                if (foundPatchableData)
                {
                    PatchXMLFile(tempPath, file, taskXML);
                }
            }
        }

        //Kinze machines with dual-capable hitches and implements sometimes record the exact same DVCs (with exact same datasources)
        //with different IDs across different logs. In one pass, where the the machine is running two implements the same, some logs will list the nav datasource
        //with an ID of 0001, some with 0002, and so on.
        //Since each TSK needs to have a unique list of all DVCs/ DETs/ CTRs/ and datasources, some of these duplicate DETs need to be renamed.
        //Duplicate DET ids get the running DVC count followed by "000" inserted after their fourth character
        private static void PatchKinzeDuplicateDETs(String tempPath, String archivePath)
        {
            // DVC files are walked in directory order, and dvcCounter counts devices across all
            // files, so renamed ids differ between devices. For example, if the third device has a
            // DET "DET-1" already seen, Insert(4, "3000") makes "DET-30001"; a DET seen for the
            // first time maps to itself.
            var taskDataPath = Path.Combine(archivePath, "TASKDATA");
            var foundDETs = new HashSet<String>();                        //keep track of all DET ids that are unique (so far) for this operation
            var patchedDETs = new Dictionary<String, Dictionary<String, String>>();  //Mapping between dvc id and its set of det ids that need updating
            var foundPatchableData = false;
            var dvcCounter = 0;

            var dvcFiles = Directory.GetFiles(taskDataPath, "*.*").Where(f => Path.GetFileName(f).StartsWith("DVC", StringComparison.OrdinalIgnoreCase));

            foreach (var file in dvcFiles)
            {
                var dvcXML = new XmlDocument { XmlResolver = null };
                dvcXML.Load(file);
                var dvcNodeList = dvcXML.SelectNodes("XFC//DVC");
                var foundPatchableDataInFile = false;

                foreach (XmlNode dvcNode in dvcNodeList)
                {
                    dvcCounter++;
                    var dvcID = dvcNode.GetXmlAttribute("A");
                    // Every device id gets its own map from old to new DET ids, and the later
                    // steps look up these maps by device id.
                    patchedDETs.Add(dvcID, new Dictionary<string, string>());

                    foreach (XmlNode detNode in dvcNode.SelectNodes("DET"))
                    {
                        var detId = detNode.GetXmlAttribute("A");

                        if (foundDETs.Add(detId))
                        {
                            patchedDETs[dvcID].Add(detId, detId);
                        }
                        else
                        {
                            //dvcCounter should be pre-appended to ensure a unique identifier with each DVC
                            var patchedDetId = detId.Insert(4, dvcCounter.ToString() + "000");

                            patchedDETs[dvcID].Add(detId, patchedDetId);
                            detNode.Attributes["A"].InnerText = patchedDetId;
                            foundPatchableDataInFile = true;
                            foundPatchableData = true;
                        }
                    }
                }

                if (foundPatchableDataInFile)
                {
                    PatchXMLFile(tempPath, file, dvcXML);
                }
            }

            //Next, update section control datasets to reflect new DVC ids
            if (foundPatchableData)
            {
                // Maps the parsed time of each DAN's first ASP to that DAN's C attribute; when two
                // DANs share a time, the first one seen wins.
                var dvcTimestamps = new Dictionary<DateTime, String>();
                var taskXMLLoggedFiles = Directory.GetFiles(taskDataPath, "*.*").Where(f => Path.GetFileName(f).StartsWith("TSK", StringComparison.OrdinalIgnoreCase));

                foreach (var taskLoggedFile in taskXMLLoggedFiles)
                {
                    var foundPatchableDataInFile = false;
                    var taskXML = new XmlDocument { XmlResolver = null };
                    taskXML.Load(taskLoggedFile);
                    var taskNodeList = taskXML.SelectNodes("XFC//TSK");

                    foreach (XmlNode taskNode in taskNodeList)
                    {
                        var originalDVCID = "";
                        foreach (XmlNode timeStampNode in taskNode.SelectNodes("DAN"))
                        {
                            var timestampNode = timeStampNode.SelectSingleNode("ASP");
                            originalDVCID = timeStampNode.GetXmlAttribute("C");
                            var dateTime = DateTime.Parse(timestampNode.GetXmlAttribute("A"));

                            //timestamp and original dvc id should stay with spatial records, needed for coordinating with other files
                            if (!dvcTimestamps.ContainsKey(dateTime))
                            {
                                dvcTimestamps.Add(dateTime, originalDVCID);
                            }
                        }

                        // PAN E values are remapped through the map of the device taken from the
                        // last DAN read in the same task.
                        foreach (XmlNode panNode in taskNode.SelectNodes("PAN"))
                        {
                            var originalDETID = panNode.GetXmlAttribute("E");
                            var patchedDVCID = patchedDETs[originalDVCID][originalDETID];
                            if (originalDETID != patchedDVCID)
                            {
                                panNode.Attributes["E"].InnerText = patchedDVCID;
                                foundPatchableDataInFile = true;
                            }
                        }
                    }

                    if (foundPatchableDataInFile)
                    {
                        PatchXMLFile(tempPath, taskLoggedFile, taskXML);
                    }
                }

                //Finally, update timelog files to indicate the new DLVs and relating back to DVCs
                //Use the dvcTimestamp mapping to determine if this is a patcheable dataset
                foreach (var taskFile in taskXMLLoggedFiles)
                {
                    // taskXMLLoggedFiles is deferred, so this loop lists the folder again and
                    // loads the TSK files as the previous loop rewrote them.
                    var taskXML = new XmlDocument { XmlResolver = null };
                    taskXML.Load(taskFile);

                    var taskNodes = taskXML.SelectNodes("XFC//TSK");
                    foreach (XmlNode taskNode in taskNodes)
                    {
                        foreach(XmlNode tlgNode in taskNode.SelectNodes("TLG"))
                        {
                            var tlgID = tlgNode.GetXmlAttribute("A");

                            //This should only be a binary file
                            var tlgFile = Directory.GetFiles(taskDataPath, "*.*")
                            .FirstOrDefault(f => Path.GetFileName(f).StartsWith(tlgID, StringComparison.OrdinalIgnoreCase) && Path.GetExtension(f).Equals(".bin", StringComparison.OrdinalIgnoreCase));

                            if (tlgFile != null)
                            {
                                using (var fs = new FileStream(tlgFile, FileMode.Open))
                                using (var br = new BinaryReader(fs))
                                {
                                    // The header is read as a little-endian UInt32 of milliseconds
                                    // followed by a UInt16 count of days, both added to the base
                                    // date in the code; days 2 and 3,600,000 ms give two days and
                                    // one hour after that base.
                                    var utm = br.ReadUInt32();
                                    var tlg = br.ReadUInt16();
                                    var dateTime = new DateTime(1980, 1, 1);
                                    dateTime = dateTime.AddDays(tlg);
                                    //This structure is in section 6.1.2 of the ISOv4 standard - some juggling to derive UTC from UTM and Time Log Date
                                    var trueDateTime = dateTime.AddMilliseconds(utm);

                                    // The timelog XML is remapped only when this time equals a
                                    // recorded DAN time, using that DAN's device map.
                                    if (dvcTimestamps.ContainsKey(trueDateTime))
                                    {
                                        var xmlFile = Directory.GetFiles(taskDataPath, "*.*")
                                            .FirstOrDefault(f => Path.GetFileName(f).StartsWith(tlgID, StringComparison.OrdinalIgnoreCase) && Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase));

                                        if (xmlFile != null)
                                        {
                                            var foundPatchableDataInFile = false;
                                            var tlgXML = new XmlDocument { XmlResolver = null };
                                            tlgXML.Load(xmlFile);

                                            //Node list regardless of 1 or more instances
                                            foreach (XmlNode timNode in tlgXML.SelectNodes("TIM"))
                                            {
                                                foreach (XmlNode dlvNode in timNode.SelectNodes("DLV"))
                                                {
                                                    //Presently the matching will have to be done on the operation data level, and not on spatial records
                                                    var original = dlvNode.GetXmlAttribute("C");
                                                    // A DLV C value missing from that device's map
                                                    // throws; PatchCardFile catches it, which ends all
                                                    // the remaining patches.
                                                    var patchedDVCID = patchedDETs[dvcTimestamps[trueDateTime]][original];

                                                    if (original != patchedDVCID)
                                                    {
                                                        dlvNode.Attributes["C"].InnerText = patchedDVCID;
                                                        foundPatchableDataInFile = true;
                                                    }
                                                }
                                            }

                                            if (foundPatchableDataInFile)
                                            {
                                                PatchXMLFile(tempPath, xmlFile, tlgXML);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void PatchXMLFile(String tempPath, String xmlFile, XmlDocument document)
        {
            // The document is written into tempPath under the same file name, and then
            // File.Replace swaps it in, keeping the old file beside it with its extension changed,
            // so TSK00001.xml is kept as TSK00001.unpatched.
            Directory.CreateDirectory(tempPath);

            var fileName = Path.GetFileName(xmlFile);
            var path = Path.Combine(tempPath, fileName);

            using (XmlWriter writer = XmlWriter.Create(path))
            {
                document.WriteTo(writer);
            }

            var backupFilePath = Path.ChangeExtension(xmlFile, "unpatched");
            File.Replace(path, xmlFile, backupFilePath);
        }

        /// <summary>
        /// This field is static, so it is set before the constructor passes it to the base class as
        /// this reader's key.
        /// </summary>
        private static readonly Guid _key = new Guid("69B68041-E020-48C3-A18A-9B9AA22A514E");
    }
}
