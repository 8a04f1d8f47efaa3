/*
 * Finds ISO TaskData.xml files under a folder and turns each valid non-harvest task into an
 * AppliedCardFile for application data. GetFileList defines the Grower, Farm, Field, Season, Crop
 * and Date columns and parses each XML. It filters tasks through GetIsValid and GetIsHarvest, then
 * picks the card file class from the controller manufacturer string. An error in one file is
 * caught, so the remaining files are still listed.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.FieldOps;
using Task = TorraNor.LandeFen.CardManager.ISO.TaskData.Task;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class AppliedCardReader : FieldOpsCardReader 
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Guid _key = new Guid("E69CBE96-36BA-4066-8235-2C15F71CCE22");

        public AppliedCardReader(string baseFolder, BaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options) 
        {            
            // Marks this reader as handling application tasks.
            TaskType = MajorTaskType.Application;
        }

        

        public override string TypeOfFieldOps
        {
            get { return ""; }
        }

        protected override mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            var files = new mpnCardFiles();
            files.PropertyDefinitions.AddPropertyDefinition("Grower", typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition("Farm", typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition("Field", typeof(string), 25, 0);
            // Season is limited to four characters; the other columns allow 25.
            files.PropertyDefinitions.AddPropertyDefinition("Season", typeof(string), 4, 0);
            files.PropertyDefinitions.AddPropertyDefinition("Crop", typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition("Date", typeof(string), 25, 0);
            try
            {
                if (System.IO.Directory.Exists(rootFolder))
                {
                    var subFolder = System.IO.Directory.GetDirectories(rootFolder, "TaskData", System.IO.SearchOption.AllDirectories);
                    // Parse errors are logged only if some directory named TaskData exists;
                    // otherwise they are dropped silently.
                    bool expected = subFolder.Any();

                    foreach (var f in EnumerateValidFiles(rootFolder, "TaskData.xml", System.IO.SearchOption.AllDirectories))
                    {
                        try
                        {
                            var taskData = TaskData.FromXml(f);
                            foreach (var task in taskData.Tasks)
                            {
                                if (GetIsValid(task) && !GetIsHarvest(task, taskData.TaskDataPath))
                                {
                                    var info = new System.IO.FileInfo(f);
                                    // The TaskId suffix keeps keys distinct when one TaskData.xml
                                    // holds several tasks, each becoming its own card file.
                                    var key = GetStandardFileKey(info) + ":" + task.TaskId;

                                    AppliedCardFile cardFile = null;

                                    // String.Contains is case-sensitive. A manufacturer matching
                                    // neither check gets the base AppliedCardFile, whose
                                    // SetDataLogValuesCore throws for every time log.
                                    if (taskData.TaskControllerManufacturer.Contains("AGCO"))
                                    {
                                        cardFile = new AgcoAppliedCardFile(key, info, task);
                                        files.Add(cardFile);
                                    }
                                    else if (taskData.TaskControllerManufacturer.Contains("CNH"))
                                    {
                                        cardFile = new CNHAppliedCardFile(key, info, task);
                                        files.Add(cardFile);
                                    }
                                    else
                                    {
                                        cardFile = new AppliedCardFile(key, info, task);
                                        files.Add(cardFile);
                                    }
                                    // With breakOnAny the list returns holding only the first
                                    // accepted task.
                                    if (breakOnAny) return files;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (expected) logger.Error("Cannot read TaskData.xml file", e);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                logger.Error(string.Format("Error in {0} Card Manager:  Get files core", Name), 0, er);
            }
            return files;
        }
        /// <summary>
        /// Adds a requirement of at least one device allocation to the base validity check.
        /// </summary>
        public override bool GetIsValid(Task task)
        {
            return base.GetIsValid(task) && task.DeviceAllocations.Count() > 0;
        }

    }
}
