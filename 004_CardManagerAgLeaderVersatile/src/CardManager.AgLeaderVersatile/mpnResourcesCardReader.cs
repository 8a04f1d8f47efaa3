/*
 * Finds AgLeader Versa .agdata and .agsetup files in a card folder and reads each one into its own
 * temporary repository. It then exposes every guidance pattern found as a ResourcesCardFile. The
 * constructor runs a quick probe that stops at the first pattern, to set HasData. FilesCore builds
 * the full list lazily on first access and caches it. ReadSetupCore asks each card file to add its
 * pattern to one new resource data set. Every temp folder created, including the probe's, is
 * recorded and deleted on Dispose.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.Geometry;
using TorraNor.GIS;
using TorraNor.Resource.Data;
using TorraNor.Utilities.Logging;
using AgLeader.VersaComponent;
using System.Threading;


namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    public class ResourcesCardReader : mpnResourcesCardReader, IDisposable
    {
        private mpnCardFiles _files;
        /// <summary>
        /// Temp folders created for repositories during both the probe and the full read; Dispose
        /// deletes them.
        /// </summary>
        readonly List<string> _repositoryFolders;

        public ResourcesCardReader(string baseFolder,
                                   VersaCardManager manager,
                                   mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            _repositoryFolders = new List<string>();

            // The probe runs only when the top level holds at least one matching file, and HasData
            // is true only if a pattern is found. The probe also creates a temp repository folder.
            if (Directory.GetFiles(baseFolder, "*.agdata", SearchOption.TopDirectoryOnly).GetLength(0) > 0 ||
                Directory.GetFiles(baseFolder, "*.agsetup",SearchOption.TopDirectoryOnly).GetLength(0) > 0)              
            {
                HasData = GetFileList(baseFolder, true).Any();
            }
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built once. It stays null when HasData is false, and later changes
                // to the folder are not seen.
                if (_files == null && HasData)
                {
                    _files = GetFileList(BaseFolder, false);
                }
                return _files;
            }
        }

        /// <summary>
        /// Returns the card files found in rootFolder; an absent or empty folder gives an empty
        /// collection. With breakOnAny set, it returns right after the first new pattern is added.
        /// </summary>
        protected mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            mpnCardFiles files = new mpnCardFiles();

            try
            {
                if (!Directory.Exists(rootFolder))
                    return files;

                IEnumerable<string> fileNames = Directory.GetFiles(rootFolder, "*.agdata", SearchOption.TopDirectoryOnly).Concat(Directory.GetFiles(rootFolder, "*.agsetup", SearchOption.TopDirectoryOnly));
                if (!fileNames.Any())
                    return files;

                try
                {
                    foreach (string fileName in fileNames)
                    {
                        var fi = new FileInfo(fileName);
                        

                        using (FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {

                        // Each source file gets a fresh repository in its own GUID-named temp
                        // folder. The property is overwritten per file, but each card file keeps
                        // the repository it was created with.
                        string repositoryFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                        AgLeaderRepository = new AgLVRepository(repositoryFolder);
                        AgLVFileReader reader = new AgLVFileReader(fs);

                        var ct = new CancellationTokenSource();
                        CancellationToken tok = ct.Token;

                        // The token comes from a source that is never cancelled, so the read runs
                        // to completion.
                        reader.ReadFileAndSync(AgLeaderRepository, tok, null);
                        _repositoryFolders.Add(repositoryFolder);

                        if (reader == null)
                            continue;

                        foreach(var patternFile in reader.PatternFileList)
                        {
                            // A pattern whose GUID string is already in the collection is skipped,
                            // so the first file that holds a pattern wins.
                            if(!files.Contains(patternFile.FileGuid.ToString()))
                            {
                                files.Add(new ResourcesCardFile(fi, patternFile, AgLeaderRepository, this));

                                if (breakOnAny)
                                {
                                    fs.Close();
                                    return files;
                                }
                            }
                        }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error stops reading the remaining files, but the files gathered so far
                    // are still returned.
                    _logger.Error("Error reading AgLeader Versatile Setup Files: " + ex.Message, ex);
                }
            }

            catch (Exception ex)
            {
                _logger.Error(string.Format("Error in {0} Card Manager:  Get files list", this.Name), default(mpnLogMsgType), ex);
            }
            return files;
        }

        /// <summary>
        /// Holds the repository of the last file read.
        /// </summary>
        internal AgLVRepository AgLeaderRepository { get; private set; }

        /// <summary>
        /// Reading Files here triggers the lazy build in FilesCore when needed.
        /// </summary>
        protected override mpnResourceDataSet ReadSetupCore()
        {
            var resources = new mpnResourceDataSet();
            foreach (ResourcesCardFile file in Files)
            {

                file.LoadGuidancePatterns(resources);
            }

            return resources;
        }

        #region IDisposable

        /// <summary>
        /// Call this only after the card files are finished with, because each file's repository
        /// was created on one of these folders.
        /// </summary>
        public void Dispose(bool isDisposing)
        {
            if (isDisposing && _repositoryFolders != null)
            {
                foreach (var folder in _repositoryFolders)
                {
                    try
                    {
                        Directory.Delete(folder, true); // This will recursively delete all subdirectories and files in the directory
                    }
                    catch
                    {
                        // Swallow exceptions here; deleting temporary folder is not critical
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable

        #region Static Members

        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Key passed to the base reader to identify this reader type.
        /// </summary>
        static readonly Guid _key = new Guid("147420CB-54A3-4E72-AF44-D73C228474A3");

        #endregion Static Members
    }
}
