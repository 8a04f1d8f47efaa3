/*
 * Reads cards of *.2020 files through the ADAPT plugin machinery of ADAPTCardReader, supplying the
 * file search, the plugin options, the manufacturer and version labels, and its own archiving. The
 * constructor probes the folder to set HasData, then sets the labels that Process later passes to
 * ProcessStandardCard. Archive calls CreateArchiveSet for each selected file and copies the file
 * flat into that set's raw folder.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.PrecisionPlanting.Writer;
using TorraNor.LandeFen.Data;
using TorraNor.Resource.Data;
using TorraNor.Utilities.UI;
using log4net;
using TorraNor.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using TorraNor.Utilities;

using PrecisionPlanting.ADAPT._2020;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class PPGen3CardReader : ADAPTCardReader
    {
        private static readonly Guid _key = new Guid("F77C7F76-AA1E-4176-909E-EAB3C6692C7F");

        public PPGen3CardReader(string baseFolder,
                                mpnCardManager manager,
                                IPlugin plugin,
                                ADAPTResourceFactory resourceFactory,
                                mpnCardOptions options = null) 
            : base(baseFolder, manager, _key, plugin, resourceFactory, options)
        {
            // The probe runs before _manufacturer and _version are assigned, so it sees whatever
            // values those fields held before.
            HasData = GetFileList(baseFolder, true).Any();
            _manufacturer = "Precision Planting";
            _version = "20|20 (Gen 3)";
        }
        
        protected override List<string> FindFiles(string baseFolder)
        {
            // Searches every subfolder; only the *.2020 pattern is used.
            var gen3 = EnumerateValidFiles(baseFolder, "*.2020", SearchOption.AllDirectories);
            var allFiles = new List<string>();
            allFiles.AddRange(gen3.ToList());
            return allFiles;
        }

        protected override ADAPTCardFile CreateADAPTCardFile(string key, string baseFolder, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
        {
            // Passes the logged data's Description where this override received baseFolder.
            return base.CreateADAPTCardFile(key, data.Description, data, model, resourceFactory);
        }

        protected override Properties PluginProperties
        {
            get
            {
                // A new object on each read, with all seven options set to the string "true".
                Properties properties = new Properties();
                properties.SetProperty("Downforce", "true");
                properties.SetProperty("SeedingQuality", "true");
                properties.SetProperty("SoilSensing", "true");
                properties.SetProperty("LanvolioApplication", "true");
                properties.SetProperty("LiquidApplication", "true");
                properties.SetProperty("RowUnitDepthControl", "true");
                properties.SetProperty("RowUnitClosingSystem", "true");
                return properties;
            }
        }

        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
        {
            mpnCallbackForwarder progress = new mpnCallbackForwarder(callback);
            mpnArchiveResult archiveResult = new mpnArchiveResult(archive);

            foreach (mpnCardFile file in Files.Where(file => file.Selected))
            {
                try
                {
                    // A cancelled Increment stops the loop before the current file is touched.
                    if (!progress.Increment())
                        break;

                    // The full source path, not just the name, is the key both for the onlyNewData
                    // check and for the entry added to the set.
                    string copyFilename = file.FullPath;
                    if (!onlyNewData || !archive.HasFile(CardManager.Key, copyFilename))
                    {
                        // CreateArchiveSet is called for every file that passes the check, and
                        // each result is added to archiveResult.
                        ArchiveDataSet.ArchiveSetRow archiveSet = CreateArchiveSet(archive, file, cropYear, file.Task, comment);
                        archiveResult.ArchiveSets.Add(archiveSet);

                        if (!archiveSet.ContainsFile(archiveSet.ArchiveSetKey, copyFilename))
                        {
                            string path = CopyArchivedFiles(file, archiveSet);
                            _logger.Debug($"Adding file to archiveSet {archiveSet.ArchiveSetKey}: fileKey = '{copyFilename}', filePath = '{file.FullPath}'");
                            // Size is that of the whole raw folder, not just this file: a folder
                            // holding 3 MB gives 3072.
                            long dataFileSize_kb = DirectorySize(path) / 1024;
                            archiveSet.AddFile(copyFilename, (int)dataFileSize_kb);
                        }
                        else
                        {
                            _logger.Warn($"Skipping file already added to archiveSet: '{file.FullPath}'");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged with its message only, and the loop moves on to the next
                    // file.
                    _logger.Error(ex.Message);
                }
            }

            progress.EndProgress();
            return archiveResult;
        }

        /// <summary>
        /// Copies into the root of the raw folder, dropping subfolders, and returns that folder.
        /// File.Copy without overwrite throws when the target exists, which Archive's catch logs.
        /// </summary>
        protected override string CopyArchivedFiles(mpnCardFile file, ArchiveDataSet.ArchiveSetRow archiveSet)
        {
            string src = file.FullPath;
            string dest = archiveSet.RawFolder;
            Directory.CreateDirectory(dest);

            string filename = Path.GetFileName(src);
            string filepath = Path.Combine(dest, filename);
            File.Copy(src, filepath);
            return archiveSet.RawFolder;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessStandardCard(_logger, callback, _manufacturer, _version, CardManager.Key);
        }
    }
}
