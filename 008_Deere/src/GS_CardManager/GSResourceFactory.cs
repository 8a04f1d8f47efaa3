/*
 * Builds machine cards (machines, components, containers, sensors, products and operators) from
 * logged task data, with one path for harvesters, one for application and seeding log blocks, and
 * one for task regions read from an imported GSD file. For application log blocks, the overall
 * width comes from the equipment sections. Each operation then gets a component and a container,
 * and each meter gets a sensor; when an operation has several rated meters, a nested component is
 * added per meter and a child sensor per section. After that, empty containers are pruned and
 * containers are detached from sensors that have slave sensors. Products are looked up by code in
 * the caller's mpnCardProducts collection and added only when missing, so cards built against the
 * same collection share product objects.
 */
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using JohnDeere.EIC.Models.GSx.Enums;
using JohnDeere.EIC.Models.GSx.Import;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.RepresentationSystem;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using ILogMeter = JohnDeere.EIC.Models.RCD.Log.IMeter;
using mpnUnits = TorraNor.Utilities.UOM.mpnUnits;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// Holds only static members and no fields of its own; the only state shared between calls is
    /// the caller's mpnCardProducts collection and the machine card being built.
    /// </summary>
    public class GSResourceFactory
    {
        #region Constants

        /// <summary>
        /// Every lateral offset and width is converted into this unit before it is compared or
        /// combined, which is why the derived card width can be stored in WidthInMeters.
        /// </summary>
        internal const mpnUnits OffsetUnit = mpnUnits.Meters;

        #endregion Constants
        #region Harvest

        /// <summary>
        /// Builds the harvester from the crop name, then adds equipment identifiers from the log
        /// block's setup and an operator when the task region has one. A null crop passes a null
        /// name, which the private overload replaces with "Cotton" or "Unknown".
        /// </summary>
        internal static mpnCardMachine GetHarvester(string machineName, MajorTaskType taskType, ICrop crop, ILogBlock logBlock)
        {
            var cropName = crop != null ? crop.Name : null;

            var harvester = GetHarvester(machineName, taskType, cropName);

            // Identifiers are gathered from both the machines and the implements of the setup, not
            // only the harvester itself.
            harvester.IdentifierData = GetMachineIdentifiers(logBlock);

            var task = logBlock.ConfigBlock.TaskRegion;

            // The operator is created against the harvester card; the returned object is only used
            // to copy over the licence number and the source ID.
            if (task.Operator != null)
            {
                var op = mpnCardOperator.CreateOperator(task.Operator.Name, harvester);
                op.License = task.Operator.LicenseNumber;
                op.SrcKey = task.Operator.ID;
            }

            return harvester;
        }

        /// <summary>
        /// Import crops always produce a grain harvester, so the forage and cotton sensor sets are
        /// never built from this overload.
        /// </summary>
        internal static mpnCardMachine GetHarvester(string machineName, JohnDeere.EIC.Models.GSx.Import.Crop crop)
        {
            return GetHarvester(machineName, MajorTaskType.GrainHarvest, GetGSDCropName(crop));
        }

        /// <summary>
        /// Prefers the crop's own name; only when that is null or empty does it search a freshly
        /// built GSCrops list for an entry whose Tag equals CropId. If nothing matches, the
        /// original empty or null value is returned, and GetHarvester later turns it into
        /// "Unknown".
        /// </summary>
        internal static string GetGSDCropName(JohnDeere.EIC.Models.GSx.Import.Crop crop)
        {
            string retVal = crop.CropName;
            if (retVal.IsNullOrEmpty())
            {
                var gsdCrop = new GSCrops().FirstOrDefault(item => item.Tag == crop.CropId);
                if (gsdCrop != null)
                {
                    retVal = gsdCrop.Name;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Creates the machine with one separator component, one tank container holding the crop
        /// product, and sensors chosen by task type. For example, ForageHarvest gives component
        /// "Separator", container "GrainTank" and sensors MassFlow, LengthOfCut, InoculantDosing
        /// and Moisture, while CottonHarvest gives "Picker", "Basket", CottonFlow and Turnout.
        /// </summary>
        private static mpnCardMachine GetHarvester(string machineName, MajorTaskType taskType, string cropName)
        {
            var machine = mpnCardMachine.GetMachine(machineName);
            var separatorName = taskType == MajorTaskType.CottonHarvest ? "Picker" : "Separator";
            var spr = mpnCardComponent.GetComponent(machine, separatorName, "/Separator");
            //FP no width
            spr.WidthMode = mpnSourceModes.Dynamic;
            // Width and engagement are marked Dynamic, so they are taken from logged data rather
            // than from a fixed setup value.
            spr.EngagedMode = mpnSourceModes.Dynamic;
            var product = new mpnCardProducts();
            // u is the composite unit built from metric tonnes over hectares; the flow sensors and
            // the crop product share it.
            mpnUnits u = mpnUOM.GetUOM(mpnUnits.MassMetricTonnes, mpnUnits.Area_ha).Unit;
            // A missing crop name falls back to "Cotton" for cotton harvest and "Unknown" for
            // every other task type, so GetCardProduct always receives a non-empty name.
            cropName = cropName.IsNullOrEmpty() ? (taskType == MajorTaskType.CottonHarvest ? "Cotton" : "Unknown") : cropName;
            // The product is typed Grain and solid for every task type, cotton included, and the
            // crop name serves as both its name and its code.
            var cropProduct = product.GetCardProduct(cropName, cropName, mpnProductType.Grain, mpnProductForm.Solid, u, 1);
            var basketName = taskType == MajorTaskType.CottonHarvest ? "Basket" : "GrainTank";
            var container = mpnCardContainer.GetContainer(machine, cropProduct, basketName, "/GrainTank");
            // Only GrainHarvest, ForageHarvest and CottonHarvest get a flow sensor; any other task
            // type gets none of these branches but still receives the Moisture sensor below.
            if (taskType == MajorTaskType.GrainHarvest)
            {
                // Flow sensors are bound to the tank container so their mass is attributed to the
                // crop product; the cut length, dosing and moisture sensors pass a null container.
                var grainFlow = mpnCardSensor.GetCardSensor(spr, container, "GrainFlow", "GrainFlow", "GrainFlow", u,  null);
                grainFlow.AddSensorValue("GrainFlow", mpnSensorType.Measured);
            }
            else if (taskType == MajorTaskType.ForageHarvest)
            {
                var masFlow =  mpnCardSensor.GetCardSensor(spr, container, "MassFlow", "MassFlow", "MassFlow", u, null);
                masFlow.AddSensorValue("MassFlow", mpnSensorType.Measured);
                var length = mpnCardSensor.GetCardSensor(spr, null, "LengthOfCut", "LengthOfCut", "LengthOfCut", mpnUnits.Actual, null);
                length.AddSensorValue("LengthOfCut", mpnSensorType.Measured);

                var dosing = mpnCardSensor.GetCardSensor(spr, null, "InoculantDosing", "InoculantDosing", "InoculantDosing", mpnUnits.VolumeMetric, null);
                dosing.AddSensorValue("InoculantDosing", mpnSensorType.Measured);
            }
            else if (taskType == MajorTaskType.CottonHarvest)
            {
                var speed = mpnCardSensor.GetCardSensor(spr, container, "CottonFlow", "CottonFlow", "CottonFlow", u,  null);
                speed.AddSensorValue("CottonFlow", mpnSensorType.Measured);
            }

            // Moisture goes on every non-cotton harvester, and Turnout takes its place for cotton,
            // both in percent.
            if (taskType != MajorTaskType.CottonHarvest)
            {
                var hum = mpnCardSensor.GetCardSensor(spr, null, "Moisture", "Moisture", "Moisture", mpnUnits.Percent,  null);
                hum.AddSensorValue("Moisture", mpnSensorType.Measured);
            }
            else
            {
                var hum = mpnCardSensor.GetCardSensor(spr, null, "Turnout", "Turnout", "Turnout", mpnUnits.Percent, null);
                hum.AddSensorValue("Turnout", mpnSensorType.Measured);
            }

            return machine;
        }

        #endregion Harvest

        #region Application
        /// <summary>
        /// Builds an application or seeding machine from a log block. It first measures the overall
        /// width from the equipment sections. Then, per operation, it creates a component sized to
        /// that operation's rated sections, a container, and a sensor for each meter. Finally it
        /// prunes empty containers, detaches containers from master sensors and adds the operator.
        /// Products found along the way are added to the shared products collection.
        /// </summary>
        internal static mpnCardMachine GetApplicationMachine(ILogBlock logBlock, mpnCardProducts products)
        {
            // Only the first setup machine names the card; with no setup machines the card is
            // called "Machine" and keeps no source key.
            var machine = logBlock.ConfigBlock.Setup.Machines.Count > 0 ? logBlock.ConfigBlock.Setup.Machines[0] : null;
            var card = mpnCardMachine.GetMachine(machine != null ? machine.Name : "Machine");
            if (machine != null)
            {
                card.SrcKey = machine.ID;
            }
            card.IdentifierData = GetMachineIdentifiers(logBlock);

            //Calculate the full width
            double left = 0;
            double right = 0;
            foreach (var equip in logBlock.ConfigBlock.EquipmentConfigurations)
            {
                double refOffset = 0;
                if (equip.ActiveNavigationReference != null)
                {
                    refOffset = mpnUOMConverter.ConvertUnits(equip.ActiveNavigationReference.InlineOffset.SourceValue, mpnUOM.GetUOM(equip.ActiveNavigationReference.InlineOffset.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit) / 2;

                    //Probably don't need to do anything with this, but the offset of the ActiveNavigationReference has the inline Offset, and can possibly help with the GNSSOffset
                }

                foreach (var section in equip.Sections)
                {
                    // Each section's offset and width carry their own source unit, looked up by
                    // domain ID, and are converted to meters before the section's edges are taken.
                    var off = mpnUOMConverter.ConvertUnits(section.LateralOffset.SourceValue,
                                                                                   mpnUOM.GetUOM(section.LateralOffset.SourceUnitOfMeasure.DomainID).Unit,
                                                                                   OffsetUnit);
                    var width = mpnUOMConverter.ConvertUnits(section.Width.SourceValue,
                                                                                   mpnUOM.GetUOM(section.Width.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
                    var sLeft = off - (width / 2);
                    if (sLeft < left)
                    {
                        left = sLeft;
                    }

                    var sRight = off + (width / 2);
                    if (sRight > right)
                    {
                        right = sRight;
                    }
                }
            }
            // This width also becomes the fallback for operations with no rated sections and the
            // size of the shared seeding component.
            card.WidthInMeters = right - left;

            var task = logBlock.ConfigBlock.TaskRegion;

            mpnCardComponent sowingComponent = null;
            mpnCardContainer sowingContainer = null;

            //Group seeding ops together if there are more than one
            var seedOps = GetSeedingOperationCount(task);
            List<ILogOperation> relevantOps = null;
            // With two or more seeding operations, the list is filtered and seedOps is reset to
            // the filtered count, which also decides whether component names get a numeric suffix.
            // The shared full-width "Seeding" component and the "Hoppers" container are created
            // only if more than one operation survives the filter.
            if (seedOps > 1)
            {
                relevantOps = GetRelevantSeedingOperations(task);
                seedOps = relevantOps.Count;

                //Create the sowing operations, and the container.  COmpos from the individual operations will be assigned further below
                if (relevantOps.Count > 1)
                {
                    sowingComponent = mpnCardComponent.GetComponent(card, "Seeding", "Seeding", card.WidthInMeters, 0, 0, 0);
                    sowingContainer = mpnCardContainer.GetContainer(card, null, "Hoppers", "Hoppers");
                }
            }
            else
            {
                // With zero or one seeding operation, every logged operation is processed in its
                // original order.
                relevantOps = task.LogOperations.ToList();
            }

            // ops is a 1-based running counter used only as the component name suffix when there
            // are several seeding operations.
            var ops = 0;

            foreach (var operation in relevantOps)
            {
                ops++;

                // The sentinels stay at MaxValue and MinValue when no meter has rated sections.
                // maxX minus minX then overflows to negative infinity, which the IsInfinity check
                // below catches, and off2 works out to 0.
                double minX = double.MaxValue;
                double maxX = double.MinValue;
                foreach (var meter in operation.Meters)
                {
                    //Determine if this meter has rates
                    if (IsMeterRate(meter))
                    {
                        foreach (var section in meter.Sections)
                        {
                            double off = mpnUOMConverter.ConvertUnits(section.LateralOffset.SourceValue,
                                                                                  mpnUOM.GetUOM(section.LateralOffset.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
                            double width = mpnUOMConverter.ConvertUnits(section.Width.SourceValue,
                                                                                mpnUOM.GetUOM(section.Width.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
                            var sLeft = off - width / 2;
                            if (sLeft < minX)
                            {
                                minX = sLeft;
                            }

                            var sRight = off + width / 2;
                            if (sRight > maxX)
                            {
                                maxX = sRight;
                            }
                        }
                    }
                }
                // Centre and span of the operation's rated sections. For example, sections at -1
                // and 1 with width 2 give minX -2 and maxX 2, so off2 is 0 and width2 is 4.
                double off2 = (maxX + minX) / 2;
                double width2 = maxX - minX;
                var eSrcMode = mpnSourceModes.Static;
                // When no rated sections exist, the component takes the full card width and is
                // marked Dynamic so its width comes from logged data.
                if (double.IsInfinity(width2))
                {
                    width2 = card.WidthInMeters;
                    eSrcMode = mpnSourceModes.Dynamic;
                }

                mpnCardComponent component = null;

                // A new component is made unless a shared seeding component exists and its width
                // matches this operation's width to one decimal place. For example, 12.0 against
                // 12.04 rounds to 12.0 on both sides, so the shared component is reused.
                if (sowingComponent == null || Math.Round(sowingComponent.Width, 1) != Math.Round(width2, 1))
                {
                    // The first three characters of the operation class are dropped, so
                    // "dtiSeeding" becomes "Seeding", or "Seeding2" for the second operation when
                    // several seeding operations are grouped.
                    var cmptName = seedOps <= 1 ? operation.OperationClass.ToString().Substring(3) : operation.OperationClass.ToString().Substring(3) + ops.ToString();
                    component = mpnCardComponent.GetComponent(card, cmptName, cmptName, width2, off2, 0, 0, false, operation);
                    component.WidthMode = eSrcMode;
                }

                else
                {
                    component = sowingComponent;
                }

                // Seeding operations nest their containers under the shared Hoppers container when
                // it exists; all other containers hang directly off the machine.
                var parent = (mpnFieldOpResource)card;
                if ((sowingContainer != null) && (operation.OperationClass.EnumerationMember.DomainID == "dtiSeeding"))
                {
                    parent = sowingContainer;
                }

                mpnCardContainer container = null;

                // Tillage operations get no container, so their sensors carry no product. Other
                // operations get a container named after the operation ID, which keeps the
                // operation as its source object.
                if (operation.OperationClass.EnumerationMember.DomainID != "dtiTillage")
                {
                    var contName = "Container" + operation.ID.ToString();
                    container = mpnCardContainer.GetContainer(parent, null, contName, contName);
                    container.SrcObject = operation;
                }

                // Figure out how many meters there are with rates, then cascade down only one level on the container/component pair
                int ratedMeterCount = 0;
                foreach (ILogMeter meter in operation.Meters)
                {
                        if (IsMeterRate(meter))
                        {
                            ratedMeterCount++;
                        }                        
                }

                // Each meter yields a sensor from its best element, preferring measured, then
                // metered, then target.
                foreach (ILogMeter meter in operation.Meters)
                {
                    var element = GetBestMeterElement(meter);

                    IEnumerable<RepresentationClassificationOverride> overrides = null;
                    if ((IsMeterRate(meter) && IsMeterEnabled(operation, meter)) || (operation.OperationClass.EnumerationMember.DomainID == "dtiTillage")) //Vertical tillage assigns the rate to the meter, not the meter value, and the meter has no PIMs for IsMeterEnabled
                    {
                        // Rated, enabled meters and all tillage meters get the operation container
                        // and the product list, so GetSensor can resolve and attach a product and
                        // split meters into sub-parts.
                        GetSensor(element, meter, ratedMeterCount, null, component, container, card, products, operation);
                    }
                    else
                    {
                        // Other meters are classified from their representation code and passed
                        // with a meter count of 1, no container and no products, so no product
                        // lookup or sub-part split happens for them.
                        var sensorName = mpnSensorClassifications.GetSensorClassificationFromRepresentationCode(element.Representation.DomainID,overrides);//We map representation code to classification name for manager to use in mapping to RCD defined representation
                        GetSensor(element, meter, 1, sensorName, component, null, card,null,operation);
                    }
                }
            }

            //Remove any empty containers
            var emptyContainers = card.AllContainers.Where(c => c.ChildContainers == null && c.Sensors == null).ToList();
            for (int i = 0; i < emptyContainers.Count; i++)
            {
                var container = emptyContainers[i];
                var owner = container.Parent;
                var owningContainer = owner as mpnCardContainer;
                if (owningContainer != null)
                {
                    owningContainer.ChildContainers.Remove(container.Key);
                }
                else
                {
                    ((mpnCardMachine)owner).Containers.Remove(container.Key);
                }
            }

            //Remove containers on any non leaf sensors that are rates.
            foreach (var sensor in card.AllSensors)
            {
                // A sensor with slave sensors is a master over per-section sensors; after this
                // loop only those section sensors keep a container.
                if (sensor.SlaveSensors != null && sensor.SlaveSensors.Count > 0)
                {
                    sensor.Container = null;

                }

            }

            //Add the operator
            if (task.Operator != null)
            {
                var op = mpnCardOperator.CreateOperator(task.Operator.Name, card);
                op.License = task.Operator.LicenseNumber;
                op.SrcKey = task.Operator.ID;
            }

            return card;
        }

        /// <summary>
        /// Returns the number of operations whose class string equals "dtiSeeding"; the meters and
        /// sections of those operations do not affect the count.
        /// </summary>
        private static int GetSeedingOperationCount(ILogTaskRegion taskRegion)
        {
            //Figure out how many sowing operations there are
            int retVal = 0;
            foreach (var operation in taskRegion.LogOperations)
            {
                if (operation.OperationClass.ToString() == "dtiSeeding")
                {
                    foreach (var meter in operation.Meters)
                    {
                        foreach (var xSection in meter.Sections)
                        {
                        }
                    }
                    retVal++;
                }
            }
            return retVal;
        }

        /// <summary>
        /// If any operation is typed SeedingOperation, keeps every operation of that type plus
        /// every operation whose class is not "dtiSeeding". This drops seeding-class operations
        /// that are not typed SeedingOperation. If none is typed SeedingOperation, all operations
        /// are returned. Input order is preserved either way.
        /// </summary>
        private static List<ILogOperation> GetRelevantSeedingOperations(ILogTaskRegion taskRegion)
        {
            var retVal = new List<ILogOperation>();
            bool hasSeedingMeter = false;
            foreach (var op in taskRegion.LogOperations)
            {
                if (op.Type == OperationType.SeedingOperation)
                {
                    hasSeedingMeter = true;
                    break;
                }
            }
            if (hasSeedingMeter)
            {
                foreach (var op in taskRegion.LogOperations)
                {
                    if (op.Type == OperationType.SeedingOperation)
                    {
                        retVal.Add(op);
                    }
                    else if (op.OperationClass.ToString() != "dtiSeeding")
                    {
                        retVal.Add(op);
                    }
                }
            }
            else
            {
                retVal.AddRange(taskRegion.LogOperations);
            }
            return retVal;
        }

        /// <summary>
        /// Produces, through the ref parameters, a component for one meter nested under the
        /// operation component and a matching container nested under the operation container. The
        /// component is sized from the meter's rated sections, the same way the caller sizes
        /// operation components. The sub-container copies the parent container's product, and it
        /// stays null when there is no parent container.
        /// </summary>
        private static void GetSubParts(ILogOperation logOperation, mpnCardComponent component, mpnCardContainer container, ILogMeter meter, ref mpnCardComponent subComponent, ref mpnCardContainer subContainer, mpnCardMachine machine)
        {
            double nWidth = 0;
            double nOffset = 0;

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            if (IsMeterRate(meter))
            {
                foreach (var section in meter.Sections)
                {
                    double off = mpnUOMConverter.ConvertUnits(section.LateralOffset.SourceValue,
                                                                          mpnUOM.GetUOM(section.LateralOffset.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
                    double width = mpnUOMConverter.ConvertUnits(section.Width.SourceValue,
                                                                        mpnUOM.GetUOM(section.Width.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
                    var sLeft = off - width / 2;
                    if (sLeft < minX)
                    {
                        minX = sLeft;
                    }

                    var sRight = off + width / 2;
                    if (sRight > maxX)
                    {
                        maxX = sRight;
                    }
                }
            }

            nOffset = (maxX + minX) / 2;
            nWidth = maxX - minX;

            // For example, a meter centred at 2.5 m under a component whose lateral offset is 1.0
            // m is placed at 1.5 m.
            nOffset = nOffset - component.LateralOffset; //move box width offset from Machine to Self, Machine offset is added back in by manager
 
            // The name combines the operation class, the operation ID and the meter ID, separated
            // by colons, so meters of different operations do not collide.
            var cmptName = logOperation.OperationClass.ToString() + ":" + logOperation.ID.ToString() + ":" + meter.ID.ToString();

            subComponent = mpnCardComponent.GetComponent(component, cmptName, cmptName, nWidth, nOffset, 0, 0, false, meter);
            var contName = "Container" + logOperation.ID.ToString() + ":" + meter.ID.ToString();
            subContainer = container != null ? mpnCardContainer.GetContainer(container, container.Product, contName, contName) : null;
        }

        /// <summary>
        /// Adds one section component and one slave sensor per meter section. The name prefix is
        /// the sensor classification when the lookup maps the representation code to something
        /// different, and "Sensor" when it returns the code unchanged. With ProductInfoUse present,
        /// only sections whose ID also appears in its section list are added; without it, every
        /// section is added.
        /// </summary>
        private static void AddSectionComponents(ILogMeter meter, IEquipmentElement element, mpnCardComponent subComponent, mpnCardContainer subContainer, mpnCardSensor sensor, ILogOperation logOperation, mpnCardMachine machine)
        {
            var classKey = element.Representation.DomainID;
            var sensorClassification = mpnSensorClassifications.GetSensorClassificationFromRepresentationCode(classKey);
            var pre = sensorClassification != classKey ? sensorClassification : "Sensor";

            foreach (var section in meter.Sections)
            {
                if (logOperation.ProductInfoUse != null)
                {
                    foreach (var psec in logOperation.ProductInfoUse.Sections)
                    {
                        if (section.ID == psec.ID)
                        {
                           AddSectionComponent(section, pre, machine, subComponent, subContainer, sensor, meter, element);
                        }

                    }
                 }

                else
                {
                    AddSectionComponent(section, pre, machine, subComponent, subContainer, sensor, meter, element);
                }             
            }
        }

        /// <summary>
        /// Places a component for the section under the meter's sub-component, with its offset made
        /// relative to that sub-component, then hangs a slave sensor on it. The slave copies the
        /// master's classification and unit and points back to the master.
        /// </summary>
        private static void AddSectionComponent(ISection section, string prefix, mpnCardMachine machine, mpnCardComponent subComponent, mpnCardContainer subContainer, mpnCardSensor masterSensor, ILogMeter meter, IEquipmentElement element)
        {
            var firstOff = mpnUOMConverter.ConvertUnits(section.LateralOffset.SourceValue,
                mpnUOM.GetUOM(section.LateralOffset.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
            var width = mpnUOMConverter.ConvertUnits(section.Width.SourceValue,
                mpnUOM.GetUOM(section.Width.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);

            firstOff = firstOff - subComponent.LateralOffset; //move box width offset from Self to Subcomponent

            var componentName = prefix + section.ID.ToString();
            var component = mpnCardComponent.GetComponent(subComponent, componentName, componentName, width, firstOff, 0, 0, false, section);

            // The sensor name is the prefix, the meter ID, a colon and the section ID, so sections
            // of different meters stay distinct.
            var sensorName = prefix + meter.ID.ToString() + ":" + section.ID.ToString();
            var sensor = mpnCardSensor.GetCardSensor(component, subContainer, sensorName, sensorName, masterSensor.Classification,
                masterSensor.Unit, masterSensor);
            // The source object ties the sensor to its own section, the equipment element and the
            // meter.
            sensor.SrcObject = new GSSectionMeter(section, element, meter);
        }
        #endregion Application

        /// <summary>
        /// Creates the sensor for one meter and returns it. It returns null when the element is
        /// null, when the element has no VR column, or when the meter's unit conflicts with the
        /// unit already on its product. On the way it resolves the product, picks a classification,
        /// splits out per-meter sub-parts when needed, and adds per-section slave sensors for
        /// multi-section meters.
        /// </summary>
        private static mpnCardSensor GetSensor(IEquipmentElement element, ILogMeter meter, int meterCount, string sensorClassification, mpnCardComponent component, mpnCardContainer container, mpnCardMachine machine, mpnCardProducts cardProducts, ILogOperation logOperation)
        {
            mpnCardSensor sensor = null;
                if (element != null)//vrSpeed, etc.
                {
                    var elementUom = GetElementUOM(element);

                    if (element.VRColumn != null)
                    {
                        var catName = sensorClassification;
                        var name = "Sensor";

                        mpnCardProduct product = null;
                        // Product lookup happens only on the rated path, where the caller passes
                        // both a container and the product collection.
                        if ((container != null) && (cardProducts != null))
                        {
                            //Find the product that owns this meter
                            product = GetProduct(cardProducts, logOperation, elementUom.Unit);
                            if (product != null)
                            {
                                // Products are reused by code, so once a product exists with one
                                // application unit, a second meter logging that product in another
                                // unit is dropped with a warning instead of becoming a sensor.
                                if (product.AppUnit != elementUom.Unit)
                                {
                                    string warning =
                                        $"{product.Name} rate sensors for Log Operation {logOperation.ID} were omitted.  The data appears to be redundant of another sensor logging the rate in a different unit of measure.";
                                    machine.Diagnostics.Add(mpnDiagnosticType.Warning, warning, string.Empty, 536,
                                        "GetSensor");
                                    return null;
                                }
                                // The container takes the product, and GetSubParts later copies it
                                // onto any per-meter sub-container.
                                container.Product = product;
                            }
                        }

                        //Assign the category
                        if (sensorClassification.IsNullOrEmpty())
                        {
                            if (element.Representation.DomainID.StartsWith("vrSeedRate", StringComparison.OrdinalIgnoreCase))
                            {
                                catName = "SeedRate";
                            }
                            else if (element.Representation.DomainID.StartsWith("vrTillage", StringComparison.OrdinalIgnoreCase))
                            {
                                catName = "Tillage";
                            }
                            else if (product != null)
                            {
                                catName = mpnCardProduct.GetSensorClassification(product);
                            }
                            else
                            {
                                catName = "Unknown";
                            }
                        }

                    var cmpt = component;
                    var cont = container;
                    // Sub-parts are created only when the operation has more than one rated meter;
                    // otherwise the sensor sits directly on the operation component and container.
                    if (meterCount > 1)
                    {
                        GetSubParts(logOperation, component, container, meter, ref cmpt, ref cont, machine);                        
                    }

                    // The sensor name is "Sensor" followed by the meter ID.
                    var sensorName = $"{name}{meter.ID.ToString()}";
                    var unit = elementUom != null ? elementUom.Unit : 0;
                        sensor = mpnCardSensor.GetCardSensor(cmpt, cont, sensorName, sensorName, catName, unit);

                        //machine offset is in GeomPlane components, the gis manager will apply the offsets so they
                        //don't need to be in the sensor
                        if (meter.Sections.Count == 1)
                        {
                            sensor.SrcObject = new GSSectionMeter(meter.Sections[0], element, meter);
                        }
                        else
                        {
                            sensor.SrcObject = new GSSectionMeter(null, element, meter);
                            AddSectionComponents(meter, element, cmpt, cont, sensor, logOperation, machine);
                        }

                        // Every element the meter has becomes a value of the matching kind, all
                        // under the sensor's own name, so one sensor can carry measured, metered
                        // and target values together.
                        if (meter.MeasuredElement != null)
                        {
                            sensor.AddSensorValue(sensor.Name, mpnSensorType.Measured, meter.MeasuredElement);
                        }
                        if (meter.MeteredElement != null)
                        {
                            sensor.AddSensorValue(sensor.Name, mpnSensorType.Metered, meter.MeteredElement);
                        }
                        if (meter.TargetElement != null)
                        {
                            sensor.AddSensorValue(sensor.Name, mpnSensorType.Target, meter.TargetElement);
                        }
                }
                
                }
            return sensor;
        }

        /// <summary>
        /// Returns the measured element, else the metered element, else the target element, or null
        /// when the meter has none of the three.
        /// </summary>
        private static IEquipmentElement GetBestMeterElement(IMeter meter)
        {
            IEquipmentElement element = meter.MeasuredElement;
            if (element == null)
            {
                element = meter.MeteredElement;
            }

            if (element == null)
            {
                element = meter.TargetElement;
            }

            return element;
        }

        /// <summary>
        /// Returns null when the meter has no element, and also when its best element has no VR
        /// column.
        /// </summary>
        private static mpnUOM GetBestMeterUOM(IMeter meter)
        {
            var element = GetBestMeterElement(meter);
            if (element != null)
            {
                return GetElementUOM(element);
            }

            return null;
        }

        /// <summary>
        /// The unit comes from the VR column's source unit domain ID; without a VR column there is
        /// no unit.
        /// </summary>
        private static mpnUOM GetElementUOM(IEquipmentElement element)
        {
            if (element != null && element.VRColumn != null)
            {
                return mpnUOM.GetUOM(element.VRColumn.SourceUnitOfMeasureDomainId);
            }
            return null;
        }


        /// <summary>
        /// A meter counts as a rate only when its best element resolves to a unit whose Denominator
        /// is non-zero. A meter with no element, no VR column, or a unit without a denominator is
        /// therefore not a rate.
        /// </summary>
        private static bool IsMeterRate(IMeter meter)
        {
            mpnUOM uom = GetBestMeterUOM(meter);
            return (uom != null) && (uom.Denominator != 0);
        }

        /// <summary>
        /// With no ProductInfoUse, or one with no sections, every meter counts as enabled.
        /// Otherwise a meter is enabled only if at least one of its section IDs appears among the
        /// ProductInfoUse sections; the search stops at the first match.
        /// </summary>
        private static bool IsMeterEnabled(ILogOperation log, IMeter meter)
        {
            if (log.ProductInfoUse != null && log.ProductInfoUse.Sections.Count > 0)
            {
                //Make sure this section exists
                bool enabled = false;
                foreach (var sec in log.ProductInfoUse.Sections)
                {
                    foreach (var sec2 in meter.Sections)
                        if (sec.ID == sec2.ID)
                        {
                            enabled = true;
                            break;
                        }
                    if (enabled)
                        break;
                }
                return enabled;
            }
            return true;
        }

        /// <summary>
        /// Lists the machines first and then the implements, one identifier each, with name, serial
        /// number, model ID and equipment type when a model is present. When Setup is null, the
        /// result is an empty list rather than null.
        /// </summary>
        private static List<mpnCardMachineIdentifier> GetMachineIdentifiers(ILogBlock logBlock)

        {
            List<mpnCardMachineIdentifier> retVal = new List<mpnCardMachineIdentifier>();
            if (logBlock.ConfigBlock.Setup?.Machines != null)
            {
                foreach (var equipment in logBlock.ConfigBlock.Setup.Machines)
                {
                    var item = new mpnCardMachineIdentifier(mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Machine);
                    if (equipment.EquipmentModel != null)
                    {
                        if (equipment.EquipmentModel.MachineType != null)
                        {
                            item.EquipmentType = equipment.EquipmentModel.MachineType.Name;
                        }
                        item.Model = equipment.EquipmentModel.ModelID.ToString();
                    }
                    item.Name = equipment.Name;
                    item.SerialNumber = equipment.SerialNumber;
                    retVal.Add(item);
                }
            }

            if (logBlock.ConfigBlock.Setup?.Implements != null)
            {
                foreach (var equipment in logBlock.ConfigBlock.Setup.Implements)
                {
                    var item = new mpnCardMachineIdentifier(mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Implement);
                    if (equipment.EquipmentModel != null)
                    {
                        if (equipment.EquipmentModel.ImplementType != null)
                        {
                            item.EquipmentType = equipment.EquipmentModel.ImplementType.Name;
                        }
                        item.Model = equipment.EquipmentModel.ModelID.ToString();
                    }
                    item.Name = equipment.Name;
                    item.SerialNumber = equipment.SerialNumber;
                    retVal.Add(item);
                }
            }
            return retVal;
        }
        #region ReadGSDFile
        /// <summary>
        /// Builds an application machine from an imported task region, naming the card after the
        /// machine tag. Spread applications add one container, component and sensor from the first
        /// section rate, and only when that rate has a LogRate. Sowing adds a single "Seeding"
        /// component and, for each section rate, a "Seeding" container with a "SeedRate" sensor.
        /// </summary>
        internal static mpnCardMachine GetApplicationMachine(TaskRegion taskRegion, mpnCardProducts products)
        {
            //this probably isn't going to work in case both implements run at different times, probably should
            //be developed on card manager side with a lookup when receiving serial number of implements tied to the operation
            var card = mpnCardMachine.GetMachine(taskRegion.Machine.Tag.ToString());

            foreach (var operation in taskRegion.Operation)
            {
                // The lookup adds the operation's product to the shared collection when it is
                // missing, even though the card itself is not linked to it here.
                var product = GetProduct(products, operation);

                if (operation.OperType == OperType.SpreadApplication)
                {
                    // I don't think we need to create container for Rate, only useful to track
                    // product and then we can just add sensors here now that audit information is added
                    // and reconstruct tasks in app manager if we have more than one when translating
                    // the files
                    if ((operation.SectionRate.Count > 0) && (operation.SectionRate[0].LogRate != null))
                    {
                        var cont = AddContainer(card, operation.SectionRate[0], null);
                        var cmp = AddComponent(card, operation.SectionRate[0], null);
                        AddSensor(card, cmp, cont, operation.SectionRate[0], null);
                    }
                }
                else if (operation.OperType == OperType.Sowing)
                {
                    // I don't think we need to create container for Rate, only useful to track
                    // product and then we can just add sensors here now that audit information is added
                    // and reconstruct tasks in app manager if we have more than one when translating
                    // the files
                    mpnCardComponent comp = null;
                    foreach (var rate in operation.SectionRate)
                    {
                        // Only the first section rate creates the component, so all sowing sensors
                        // share one component sized to the task region's width.
                        if (comp == null)
                        {
                            comp = AddComponent(card, rate, "Seeding");
                        }
                        var cont = AddContainer(card, rate, "Seeding");
                        AddSensor(card, comp, cont, rate, "SeedRate");
                    }
                }
            }
            return card;
        }

        /// <summary>
        /// Without a given name, the container is called "Container" followed by the rate ID; it
        /// holds no product.
        /// </summary>
        internal static mpnCardContainer AddContainer(mpnCardMachine machine, SectionRate sectionRate, string name)
        {
            var cName = name.IsNotNullOrEmpty() ? name : "Container" + sectionRate.RateId.ToString();
            return mpnCardContainer.GetContainer(machine, null, cName, cName);
        }

        /// <summary>
        /// Requires the section rate's grandparent to be a TaskRegion, whose width, converted to
        /// meters, sizes the component at zero offset.
        /// </summary>
        internal static mpnCardComponent AddComponent(mpnCardMachine machine, SectionRate sectionRate, string name)
        {
            var rootObject = sectionRate.Parent.Parent as TaskRegion;
            var cName = name.IsNotNullOrEmpty() ? name : "Component" + sectionRate.RateId.ToString();
            double x = mpnUOMConverter.ConvertUnits(rootObject.Width.SourceValue, mpnUOM.GetUOM(rootObject.Width.SourceUnitOfMeasure.DomainID).Unit, OffsetUnit);
            return mpnCardComponent.GetComponent(machine, cName, cName, x, 0, 0, 0);            
        }

        /// <summary>
        /// Every sensor made here is classified "SeedRate" whatever its name. A value is added only
        /// for the actual, target and control seed-rate codes, so any other representation leaves
        /// the sensor without values.
        /// </summary>
        internal static mpnCardSensor AddSensor(mpnCardMachine machine, mpnCardComponent component, mpnCardContainer container, SectionRate sectionRate, string name)
        {
            var sensName = name.IsNotNullOrEmpty() ? name : "Sensor" + sectionRate.MeterID.ToString();
            var sensor = mpnCardSensor.GetCardSensor(component, container, sensName, sensName, "SeedRate");
            if (sectionRate.Representation.DomainID == "vrSeedRateSeedsActual")
            {
                sensor.AddSensorValue(sectionRate.Representation.DomainID, mpnSensorType.Measured, sectionRate);
            }
            else if (sectionRate.Representation.DomainID == "vrSeedRateSeedsTarget")
            {
                sensor.AddSensorValue(sectionRate.Representation.DomainID, mpnSensorType.Target, sectionRate);
            }
            else if (sectionRate.Representation.DomainID == "vrSeedRateSeedsControl")
            {
                sensor.AddSensorValue(sectionRate.Representation.DomainID, mpnSensorType.Control, sectionRate);
            }
            return sensor;
        }

        /// <summary>
        /// Resolves the operation's product in priority order: a single product, then a product
        /// mix, then a crop variety. It returns null when the operation has none of them. For
        /// varieties, the crop name is copied onto the product.
        /// </summary>
        internal static mpnCardProduct GetProduct(mpnCardProducts products, ILogOperation logOperation, mpnUnits appliedUnit)
        {

            mpnCardProduct product = null;
            if (logOperation.Product != null)
            {
                product = GetProduct(products, logOperation.Product, appliedUnit);
            }
            else if (logOperation.ProductMixUse != null)
            {
                product = GetProductMix(products, logOperation.ProductMixUse, appliedUnit);
            }
            else if (logOperation.CropVariety != null)
            {
                product = GetSeedVariety(products, logOperation.CropVariety, appliedUnit);
                var crop = logOperation.Crop;
                if (crop != null)
                {
                    product.CropName = crop.Name;
                }
            }
            return product;
        }

        /// <summary>
        /// Finds the variety by its ID as a product code; a missing one is created and added with
        /// the applied unit. Its form is Bulk when the unit counts pieces and Solid otherwise, and
        /// its type is always Seed.
        /// </summary>
        private static mpnCardProduct GetSeedVariety(mpnCardProducts products, ICropVariety cropInput, mpnUnits appliedUnit)
        {
            mpnCardProduct product = products.FindByCode(cropInput.ID.ToString());

            if (product == null)
            {
                product = new mpnCardProduct(cropInput.Name, cropInput.ID.ToString()) { AppUnit = appliedUnit, SrcKey = cropInput.ID };

                if (mpnUOM.GetUOM(product.AppUnit).Numerator == mpnUnits.Pieces)
                {
                    product.Form = mpnProductForm.Bulk;
                }
                else
                {
                    product.Form = mpnProductForm.Solid;
                }

                product.Type = mpnProductType.Seed;
                products.Add(product);
            }
            return product;
        }

        /// <summary>
        /// Existing products are returned unchanged, so the applied unit only matters the first
        /// time a code is seen. A new product's unit is switched to match its form: a mass rate for
        /// a liquid becomes a metric volume rate, and a volume rate for a solid becomes a mass
        /// rate, each keeping the original denominator.
        /// </summary>
        private static mpnCardProduct GetProduct(mpnCardProducts products, IProduct cropInput, mpnUnits appliedUnit)
        {
            // Going forward we will probably only want to create unique products and reuse them
            // when the product is identical but from a different file
            mpnCardProduct product = products.FindByCode(cropInput.ID.ToString());

            if (product == null)
            {
                product = new mpnCardProduct(cropInput.Name, cropInput.ID.ToString()) { SrcKey = cropInput.ID };
                product.Form = GetProductForm(cropInput.MaterialClassification);
                product.Type = GetProductType(cropInput);

                if (mpnUOM.GetNumerator(appliedUnit) == mpnUnits.Mass && product.Form == mpnProductForm.Liquid)
                {
                    appliedUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.VolumeMetric, mpnUOM.GetDenominator(appliedUnit));
                }
                else if (mpnUOM.GetNumerator(appliedUnit) == mpnUnits.VolumeMetric && product.Form == mpnProductForm.Solid)
                {
                    appliedUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.Mass, mpnUOM.GetDenominator(appliedUnit));
                }

                product.AppUnit = appliedUnit;
                products.Add(product);
            }
            return product;
        }

        private static mpnCardProduct GetProductMix(mpnCardProducts products, IProductMixUse deereMix, mpnUnits appliedUnit)
        {
            // Every call builds a fresh mix product with a new GUID code, and the mix itself is
            // not added to the collection; only its carrier and component products are.
            mpnCardProduct product = new mpnCardProduct("Product Mix (" + deereMix.MixCarrier.Product.Name + ")", System.Guid.NewGuid().ToString());

            product.Form = GetProductForm(deereMix.MixCarrier.Product.MaterialClassification);
            product.Type = mpnProductType.Mix;
            product.AppUnit = appliedUnit;

            var carrier = new mpnCardProductMixElement();
            // The carrier uses the mix's solution rate and unit and a composition factor of 1, so
            // the other elements are expressed relative to it.
            carrier.SolutionRateUnit = mpnUOM.GetUOM(deereMix.SolutionRate.SourceUnitOfMeasure.DomainID).Unit;
            carrier.SolutionRate = deereMix.SolutionRate.SourceValue;
            carrier.CarrierRateUnit = carrier.SolutionRateUnit;
            carrier.MixElementProduct = GetProduct(products, deereMix.MixCarrier.Product, carrier.SolutionRateUnit);
            carrier.MixCompositionFactor = 1.0;
            product.MixElements.Add(carrier);

            product.Carrier = carrier;
            // Components that are the carrier product, or that have a zero or negative solution
            // rate, are skipped.
            foreach (var component in deereMix.Components)
            {
                if (component.Product.ID != deereMix.MixCarrier.Product.ID)
                {
                    if (component.SolutionRate.SourceValue > 0)
                    {
                        var logMix = new mpnCardProductMixElement();
                        var unit = mpnUOM.GetUOM(component.SolutionRate.SourceUnitOfMeasure.DomainID);
                        logMix.SolutionRate = component.SolutionRate.SourceValue;//solution rate in logMix has to be transformed to DefaultRate after find product is set
                        logMix.MixElementProduct = GetProduct(products, component.Product, unit.Unit);
                        // The element's unit follows the product's stored application unit, which
                        // can differ from the logged unit when the product already existed or its
                        // unit was switched by form.
                        logMix.SolutionRateUnit = logMix.MixElementProduct.AppUnit;
                        // For example, a component at 2 with a carrier at 100 gets a factor of
                        // 0.02; with a zero carrier rate the factor keeps its default value.
                        if (carrier.SolutionRate > 0)
                        {
                            logMix.MixCompositionFactor = logMix.SolutionRate / carrier.SolutionRate;
                        }
                        logMix.CarrierRateUnit = product.Carrier.SolutionRateUnit;
                        product.MixElements.Add(logMix);
                    }
                }
            }
            return product;
        }

        /// <summary>
        /// Dry maps to Solid and Liquid to Liquid; every other classification gives Unknown.
        /// </summary>
        private static mpnProductForm GetProductForm(MaterialClassification materialClass)
        {
            switch (materialClass)
            {
                case MaterialClassification.Dry:
                {
                    return mpnProductForm.Solid;
                }
                case MaterialClassification.Liquid:
                {
                    return mpnProductForm.Liquid;
                }
            }
            return mpnProductForm.Unknown;
        }

        /// <summary>
        /// Chemicals are typed by their chemical type name, ignoring case. Fungicide, herbicide and
        /// insecticide become Chemical; additive and nitrogen stabilizer become Indirect; carrier
        /// becomes Carrier. Growth regulator and unlisted names stay Unknown. Fertilizers become
        /// Fertilizer, and any other input is Unknown.
        /// </summary>
        private static mpnProductType GetProductType(IProduct cropInput)
        {
            mpnProductType type = mpnProductType.Unknown;
            if (cropInput is IChemical)
            {
                var chemInput = cropInput as IChemical;
                if ((cropInput as IChemical).ChemicalType.Name.Equals("Additive", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Indirect;
                }
                if (chemInput.ChemicalType.Name.Equals("Carrier", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Carrier;
                }
                if (chemInput.ChemicalType.Name.Equals("Fungicide", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Chemical;
                }
                if (chemInput.ChemicalType.Name.Equals("Growth Regulator", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Unknown;
                }
                if (chemInput.ChemicalType.Name.Equals("Herbicide", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Chemical;
                }
                if (chemInput.ChemicalType.Name.Equals("Insecticide", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Chemical;
                }
                if (chemInput.ChemicalType.Name.Equals("Nitrogen Stabilizer", StringComparison.OrdinalIgnoreCase))
                {
                    type = mpnProductType.Indirect;
                }
            }
            else if (cropInput is IFertilizer)
            {
                type = mpnProductType.Fertilizer;
            }
            return type;
        }

        /// <summary>
        /// Looks up the product by its product ID, which also serves as the name of a new product.
        /// A new product's unit keeps the numerator of the first section rate's target unit but
        /// always uses hectares as the denominator, so the operation needs at least one section
        /// rate when the product is new.
        /// </summary>
        internal static mpnCardProduct GetProduct(mpnCardProducts products, Operation operation)
        {
            // Going forward we will probably only want to create unique products and reuse them
            // when the product is identical but from a different file

            mpnCardProduct product = null;
            if (operation.Product != null)
            {
                product = products.FindByCode(operation.Product.ProductId.ToString());

                if (product == null)
                {
                    product = new mpnCardProduct(operation.Product.ProductId.ToString(), operation.Product.ProductId.ToString());
                    mpnUOM uom = mpnUOM.GetUOM(operation.SectionRate[0].TargetUnitOfMeasure.DomainID);
                    product.AppUnit = mpnUOM.GetUOM(uom.Numerator, mpnUnits.Area_ha).Unit;
                    products.Add(product);
                }
            }

            return product;
        }
        #endregion ReadGSDFile
    }
}
