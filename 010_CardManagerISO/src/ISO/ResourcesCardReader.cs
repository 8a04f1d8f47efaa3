/*
 * Finds ISO TaskData.xml files under a base folder and exposes one ResourcesCardFile per guidance
 * group of each part field, so their guidance patterns can be read as resources. The constructor
 * only probes for data and stops at the first group found. FilesCore builds and caches the full
 * list on first use. ReadSetupCore then merges the guidance data of every file into one dataset.
 */
using System;
using System.Linq;
using log4net;
using TorraNor.LandeFen.CardManager;
using System.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.Resource.Data;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class ResourcesCardReader : mpnResourcesCardReader
    {
        #region Private Fields

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fixed identifier handed to the base reader.
        /// </summary>
        private static readonly Guid _key = new Guid("4001D24D-B8C3-4967-9E3D-31204B2A6E01");

        /// <summary>
        /// Built lazily by FilesCore and cached; stays null when no data was found.
        /// </summary>
        private mpnCardFiles _files = null;

        #endregion
        #region Constructors

        public ResourcesCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
            :
            base(_key, baseFolder, manager, options)
        {
            // HasData is set only if a TaskData.xml exists and at least one guidance group can be
            // read; the probe stops at the first group.
            if (EnumerateValidFiles(baseFolder, "TaskData.xml", SearchOption.AllDirectories).Any())
            {
                HasData = GetFileList(baseFolder, true).Any();
            }
        }

        #endregion

        #region public properties

        protected override mpnCardFiles FilesCore
        {

            get
            {
                // Without data this returns null rather than an empty list.
                if (_files == null && HasData)
                {
                    //Enumerate all files in BaseFolder (lanvolio enough for TASKDATA file)
                    _files = GetFileList(BaseFolder, false);
                }
                return _files;
            }
        }

        #endregion

        #region private Methods

        /// <summary>
        /// With breakOnAny the list is returned as soon as one file has been added.
        /// </summary>
        private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            //Enumerate all files in BaseFolder (lanvolio enough for TASKDATA file)
            mpnCardFiles files = new mpnCardFiles();

            try
            {
                if (Directory.Exists(rootFolder))
                {
                    // Read errors on single files are logged only when a folder named TaskData
                    // exists somewhere below the root; otherwise they are skipped silently.
                    bool showExceptions = Directory.GetDirectories(rootFolder, "TaskData", SearchOption.AllDirectories).Any();
                    foreach (var fleName in EnumerateValidFiles(rootFolder, "TaskData.xml", SearchOption.AllDirectories))
                    {
                        try
                        {
                            TaskData data = TaskData.FromXml(fleName);

                            foreach (PartField field in data.PartFields)
                            {
                                foreach (var group in field.GuidanceGroups)
                                {
                                    string groupID = group.GuidanceGroupId;
                                    // A failure anywhere in a task data file skips the rest of
                                    // that file but not the other files.
                                    Customer grower = data.Customers[field.CustomerIdRef];
                                    Farm farm = data.Farms[field.FarmIdRef];

                                    // The guidance group id becomes the file's key.
                                    ResourcesCardFile file = new ResourcesCardFile(groupID, group, grower, farm, field);

                                    files.Add(file);

                                   if (breakOnAny)
                                    {
                                        return files;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (showExceptions)
                            {
                                logger.Error("Cannot read TaskData.xml file", ex);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Error in {0} Card Manager:  Get files core", Name), mpnLogMsgType.None, ex);
            }
            return files;
        }

        #endregion

        #region protected methods

        protected override mpnResourceDataSet ReadSetupCore()
        {
            mpnResourceDataSet resources = new mpnResourceDataSet();

            foreach (ResourcesCardFile file in Files)
            {
                // Each file's rows are merged in turn into one dataset.
                resources.Merge(file.GuidanceData);
            
                
            }
            return resources;
        }
        #endregion
    }
}
