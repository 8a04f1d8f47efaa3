/*
 * Wraps one task from a CNH Voyager 2 card as a selectable log file, copying grower, farm, field,
 * crop and task names from card objects. It also records start time, area in acres and a log name
 * as string properties. The static Is* checks sort a task by its operation type and by which
 * dataset types it holds; GetTaskName runs them in a fixed order to choose a display name.
 * PopulateOpRegion and AddMarkers then copy the task's details, dataset properties and commented
 * sample points into an operation region.
 */
using System;
using System.IO;
using System.Reflection;
using CNHVoyager2;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.Geometry;
using TorraNor.Resource.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    internal class LogCardFile : mpnCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger("CNHVoyager2." + MethodBase.GetCurrentMethod().DeclaringType.Name);

        internal LogCardFile(string key, DirectoryInfo folder, ICNHV2Card card, ICNHV2Farm farm, ICNHV2Field field,
                             ICNHV2Task task, mpnCardReader reader)
            : base(key, reader)
        {
            Folder = folder;
            FullPath = folder.FullName;

            // With no farm, Grower, Farm and CNHFarm stay unset; with a farm, the card's grower
            // list is preferred, and the farm's own grower name is the fallback when the SUID is
            // not found there.
            if (farm != null)
            {
                // get Grower from the card and not from the file
                string growerSUID = farm.GrowerSUID;
                ICNHV2Grower icnhGrower = null;
                if (card.GrowerCollection.IsGrowerInColl(ref growerSUID, ref icnhGrower))
                {
                    Grower = icnhGrower.Name;
                    
                }
                else
                {
                    Grower = farm.GrowerName;
                }
                CNHFarm = farm;
                Farm = farm.Name;
            }

            CNHField = field;
            if (CNHField != null)
            {
                Field = field.Name;
            }

            // The task is dereferenced unconditionally from here on, so a null task throws.
            Task = GetTaskName(task);
            CNHTask = task;
            Card = card;

            // CNHTask must be assigned before this lookup and the property writes below, since
            // they read it rather than the parameter.
            CNHCrop = Globals.Instance.Crops[CNHTask.CropID];
            if (CNHCrop != null)
            {
                Crop = CNHCrop.Name;
            }

            Properties.Set("StartTime", CNHTask.TaskStartTime.ToString());
            // The task area is converted from square meters to acres and stored as a two-decimal
            // string; Acres parses it back.
            Properties.Set("Acres", mpnUOMConverter.ConvertUnits(CNHTask.AreaSummary, mpnUnits.SquareMeters, mpnUnits.Acres).ToString("n2"));
            // LogName reads Folder and CNHTask, so both must already be set at this point.
            Properties.Set("LogName", LogName);

            // Tasks with no recorded area start unselected.
            Selected = Acres > 0;
            Season = "0";

        }

        /// <summary>
        /// Order matters: the four harvest checks run first and depend only on dataset types, so a
        /// planting task that also holds a Grain dataset is named "Grain Harvest". "Application" is
        /// only reached when the more specific checks fail; for example, a Spraying task with no
        /// Product dataset fails IsSpraying and IsApplication and falls back to OperationName.
        /// </summary>
        internal static string GetTaskName(ICNHV2Task task)
        {
            if (IsGrainHarvest(task))
            {
                return "Grain Harvest";
            }

            if (IsForageHarvest(task))
            {
                return "Forage Harvest";
            }

            if (IsCaneHarvest(task))
            {
                return "Cane Harvest";
            }

            if (IsCottonHarvest(task))
            {
                return "Cotton Harvest";
            }

            if (IsPlanting(task))
            {
                return "Planting";
            }

            if (IsSpraying(task))
            {
                return "Spraying";
            }

            if (IsFertilizing(task))
            {
                return "Fertilizing";
            }

            if (IsTillage(task))
            {
                return "Tillage";
            }

            if (IsApplication(task))
            {
                return "Application";
            }

            return task.OperationName;
        }

        internal ICNHV2Grower CNHGrower { get; set; }
        internal ICNHV2Farm CNHFarm { get; set; }
        internal ICNHV2Field CNHField { get; set; }
        internal DirectoryInfo Folder { get; set; }
        internal Crop CNHCrop { get; set; }
        internal string LogName
        {
            // Folder name without extension joined to the task SUID, e.g. folder "Card1.dat" and
            // SUID "42" give "Card1_42".
            get { return Path.GetFileNameWithoutExtension(Folder.Name) + "_" + CNHTask.SUID; }
        }
        internal ICNHV2Card Card { get; set; }
        internal ICNHV2Task CNHTask { get; set; }
        internal Double Acres
        {
            get
            {
                if (Properties["Acres"] == null)
                {
                    return 0;
                }
                return Convert.ToDouble(Properties["Acres"]);
            }
        }

        /// <summary>
        /// Falls back to the current time when no start time property is stored.
        /// </summary>
        internal DateTime StartTime
        {
            get
            {
                if (Properties["StartTime"] == null)
                {
                    return DateTime.Now;
                }
                return Convert.ToDateTime(Properties["StartTime"]);
            }
        }

        protected virtual void PopulateOpRegion(mpnCardRegion region, mpnCardMachine cardMachine, ICNHV2Dataset cnhDataSet)
        {
            // Both small-area qualifiers are set to 12 feet.
            region.SmallAreaQualifierWidth = 12; //ft
            region.SmallAreaQualifierDistance = 12; //ft

            mpnOpRegionRow opRegion = region.OpRegionRow;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0;
            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.MonitorBrand = "CNH";
            opRegion.MonitorModel = "Voyager2";
            opRegion.CardManagerRef = CardReader.CardManager.Key;

            if (CNHCrop != null)
            {
                opRegion.SrcCropName = CNHCrop.Name;
            }

            opRegion.DatePosted = DateTime.Now;

            region.PopulateMachineUseHierarchy(cardMachine);
            region.AddTaskPropertyUse("Grower", Grower);
            region.AddTaskPropertyUse("Task", Globals.ReplaceBadCharacters(CNHTask.OperationName));
            region.AddTaskPropertyUse("Farm", Farm);
            region.AddTaskPropertyUse("Field", Field);
            // Load and LoadVar use the task's tag name when it is non-empty, otherwise the task
            // name.
            region.AddTaskPropertyUse("Load", Globals.ReplaceBadCharacters(CNHTask.TagName.Length > 0 ? CNHTask.TagName : CNHTask.Name));
            region.AddTaskPropertyUse("LoadVar", Globals.ReplaceBadCharacters(CNHTask.TagName.Length > 0 ? CNHTask.TagName : CNHTask.Name));
            region.AddTaskPropertyUse("Operator", Globals.ReplaceBadCharacters(CNHTask.OperatorName));
            region.AddTaskPropertyUse("DataSet", Globals.ReplaceBadCharacters(CNHTask.Name));
            region.AddTaskPropertyUse("Tag", Globals.ReplaceBadCharacters(CNHTask.TagName));

            if (CNHCrop != null)
            {
                region.AddTaskPropertyUse("Commodity", Globals.ReplaceBadCharacters(CNHCrop.Name));
            }

            // Each dataset property is mapped by type: SetData becomes SerialNumber, a product
            // SUID is resolved on the card to a Variety name, which is skipped when no product is
            // found, and every other type is keyed by its enum name.
            foreach (ICNHV2Property cnhProperty in cnhDataSet.PropertyCollection)
            {
                if (cnhProperty.Type == CNHV2PropertyType.SetData)
                {
                    region.AddTaskPropertyUse("SerialNumber", cnhProperty.Value.ToString(), false);
                }

                else if(cnhProperty.Type == CNHV2PropertyType.ProductSUID)
                {
                    string productSUID = cnhProperty.Value.ToString();
                    ICNHV2Product j = ResourceFactory.GetProductFromSUID(Card, productSUID);
                    if (j != null)
                    {
                        region.AddTaskPropertyUse("Variety", Globals.ReplaceBadCharacters(j.Name));
                    }
                }
                else
                {
                    // The enum name minus its first 17 characters becomes the key; keys containing
                    // Offset, SUID, Delay, ProductUsage or ProductForm are not added.
                    string cnhKey = cnhProperty.Type.ToString().Substring(17); 
                    if (!cnhKey.Contains("Offset") && !cnhKey.Contains("SUID") && !cnhKey.Contains("Delay") && !cnhKey.Contains("ProductUsage") && !cnhKey.Contains("ProductForm"))
                    {
                        region.AddTaskPropertyUse(cnhKey, cnhProperty.Value.ToString(), false);
                    }                    
                }
            }

        }

        /// <summary>
        /// Only samples that carry a Comment attribute become markers, placed at the sample's
        /// longitude and latitude with the cleaned comment as label.
        /// </summary>
        protected void AddMarkers(mpnCardRegion region, ICNHV2Dataset markerDataSet)
        {
            foreach (ICNHV2DatasetSample sample in markerDataSet.DatasetSampleCollection)
            {
                ICNHV2Attribute icnhAttribute = null;
                if (sample.AttributeCollection.IsAttributeInColl(CNHV2AttributeType.Comment, ref icnhAttribute))
                {
                    region.AddMarker(sample.Longitude, sample.Latitude,
                                     Globals.ReplaceBadCharacters(icnhAttribute.Value.ToString()));
                }
            }
            // The sample collection is freed only after the loop has finished enumerating it.
            markerDataSet.FreeSampleCollection();
        }

        /// <summary>
        /// Linear scan of the datasets; an empty collection gives false.
        /// </summary>
        private static Boolean IsDataSetTypePresent(ICNHV2DatasetColl datasets, CNHV2DatasetType type)
        {
            foreach (ICNHV2Dataset dataset in datasets)
            {
                if (dataset.Type == type)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True for a non-harvest task that is planting, fertilizing, spraying or tillage, has an
        /// undefined or Other operation type, or holds any Product dataset. A harvest dataset
        /// always makes it false.
        /// </summary>
        internal static Boolean IsApplication(ICNHV2Task task)
        {
            CNHV2OperationType cnhType = task.OperationType;
            return !IsHarvest(task) && (IsPlanting(task) || IsFertilizing(task) || IsSpraying(task) || IsTillage(task)
                                        || cnhType == CNHV2OperationType.NotDefined ||
                                        cnhType == CNHV2OperationType.Other ||
                                        IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.Product));
        }

        internal static Boolean IsHarvest(ICNHV2Task task)
        {
            return IsGrainHarvest(task) || IsCottonHarvest(task) || IsForageHarvest(task) || IsCaneHarvest(task);
        }

        /// <summary>
        /// A task is empty when it has no datasets at all.
        /// </summary>
        internal static Boolean IsEmpty(ICNHV2Task task)
        {
            return task.DatasetCollection.Count == 0;
        }

        /// <summary>
        /// Requires one of three planting operation types plus either a Product or a PropertyValue
        /// dataset; the type alone is not enough.
        /// </summary>
        internal static Boolean IsPlanting(ICNHV2Task task)
        {
            return ((task.OperationType == CNHV2OperationType.PlantingWOMonitoring ||
                     task.OperationType == CNHV2OperationType.Planting ||
                     task.OperationType == CNHV2OperationType.Seeding) &&
                       (IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.Product) ||
                        IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.PropertyValue)));
        }

        /// <summary>
        /// Fertilizing, sidedressing and broadcasting count only when a Product dataset is present.
        /// </summary>
        internal static Boolean IsFertilizing(ICNHV2Task task)
        {
            return ((task.OperationType == CNHV2OperationType.Fertilizing ||
                    (task.OperationType == CNHV2OperationType.Sidedressing) ||
                     (task.OperationType == CNHV2OperationType.Broadcasting)) &&
                       (IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.Product)));
        }

        internal static Boolean IsSpraying(ICNHV2Task task)
        {
            return ((task.OperationType == CNHV2OperationType.Spraying) &&
                       (IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.Product)));
        }

        /// <summary>
        /// Unlike the other operation checks, tillage needs no dataset and is decided by operation
        /// type alone.
        /// </summary>
        internal static Boolean IsTillage(ICNHV2Task task)
        {
            return ((task.OperationType == CNHV2OperationType.Tillage));
        }

        /// <summary>
        /// The harvest checks ignore operation type and look only for their own dataset type, so
        /// one task can pass more than one of them.
        /// </summary>
        internal static Boolean IsGrainHarvest(ICNHV2Task task)
        {
            return IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.Grain);
        }

        internal static Boolean IsCottonHarvest(ICNHV2Task task)
        {
            return IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.Cotton);
        }

        internal static Boolean IsForageHarvest(ICNHV2Task task)
        {
            return IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.HayYield);
        }

        internal static Boolean IsCaneHarvest(ICNHV2Task task)
        {
            return IsDataSetTypePresent(task.DatasetCollection, CNHV2DatasetType.SugarCane);
        }

    }
}
