/*
 * Finds Swaths.shp files anywhere under the base folder, exposes them as resource card files and
 * merges their guidance data into one resource data set. The constructor runs a quick search that
 * stops at the first match to set HasData. The full list is built on the first access to FilesCore
 * and then cached.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Logging;
using System;
using System.IO;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    public class ResourcesCardReader : mpnResourcesCardReader
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Guid _key = Guid.Parse("A40D96A1-5E1F-4EE9-B3B2-A660E5D2122E");
        private mpnCardFiles _files;

        public ResourcesCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
        {
            // HasData is set here only when some Swaths.shp exists; otherwise this constructor
            // leaves it unchanged.
            if (Directory.GetFiles(BaseFolder, "Swaths.shp", SearchOption.AllDirectories) is string[] swathsFiles && swathsFiles.Length > 0)
                HasData = GetFileList(baseFolder, true).Any();
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built once and reused, and while HasData is false this returns null.
                if (_files == null && HasData)
                    _files = GetFileList(BaseFolder, false);
                return _files;
            }
        }

        private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            var results = new mpnCardFiles();
            try
            {
                if (Directory.Exists(BaseFolder))
                {
                    // Add Swaths Card file
                    var files = Directory.GetFiles(BaseFolder, "Swaths.shp", SearchOption.AllDirectories);
                    if (files.Length > 0)
                    {
                        foreach (var f in files)
                        {
                            var fi = new FileInfo(f);
                            var cf = new ResourcesCardFile(GetStandardFileKey(fi), f, this);

                            results.Add(cf);
                            // With breakOnAny set, the first match is returned at once, which is
                            // enough to tell whether any data exists.
                            if (breakOnAny)
                                return results;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged, and the files gathered so far are returned instead of
                // the exception being thrown.
                _logger.Error($"Error in Trimble Resources Reader:  GetFilesCore()", default(mpnLogMsgType), e);
            }
            return results;
        }

        protected override TorraNor.Resource.Data.mpnResourceDataSet ReadSetupCore()
        {
            var srcDataSet = new TorraNor.Resource.Data.mpnResourceDataSet();
            // Each card file's guidance data is merged into one data set, so the result combines
            // every swath file found.
            foreach (ResourcesCardFile crdFile in this.Files)
            {
                srcDataSet.Merge(crdFile.GuidanceData);
            }
            return srcDataSet;
        }

    }
}
