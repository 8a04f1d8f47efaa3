/*
 * Builds card machines, components, sensors, containers and products from CNH Voyager 2 tasks,
 * datasets and product records. For harvest, GetHarvester makes one separator component with a
 * grain tank container. It adds a flow sensor chosen by operation type, then a moisture or turnout
 * sensor. For application, GetApplicationMachine creates or reuses a machine and adds a master
 * component. Under it goes one child component per sample section and one grandchild per
 * subsection. These carry measured sensors taken from attributes, plus slave sensors linked to
 * matching sensors on the parent. GetCardProduct resolves products by SUID in a shared
 * mpnCardProducts collection, creating and adding any missing ones, and it recurses into mix
 * elements. The resolved product is then passed into GetApplicationMachine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using CNHVoyager2;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// Holds no instance state: every member is static and works only on the objects passed in, so
    /// the product collection and machines are owned by the caller.
    /// </summary>
    public class ResourceFactory
    {
        #region Constants

        /// <summary>
        /// Root source reference; the separator and grain tank references append a path segment to
        /// it, giving "CNH Harvester/Separator" and "CNH Harvester/GrainTank".
        /// </summary>
        internal const string HarvesterRef = "CNH Harvester";
        internal const string SeparatorRef = HarvesterRef + "/Separator";
        internal const string GrainTankRef = HarvesterRef + "/GrainTank";

        #endregion

        #region Harvest

        /// <summary>
        /// Builds a complete harvester, including its separator, grain tank, sensors and operator,
        /// and names the machine after the task's implement.
        /// </summary>
        internal static mpnCardMachine GetHarvester(Crop crop, ICNHV2Task task)
        {
            mpnCardMachine machine = mpnCardMachine.GetMachine(task.ImplementName);
            machine.IdentifierData = GetIdentifierData(task);

            mpnCardComponent cmpSeparator = mpnCardComponent.GetComponent(machine, "Separator", SeparatorRef);
            // Both width and engaged state are flagged as measured rather than set, so they are
            // expected to come from the recorded data.
            cmpSeparator.WidthMode = mpnSourceModes.Measured;
            cmpSeparator.EngagedMode = mpnSourceModes.Measured;

            mpnCardProducts cardProducts = new mpnCardProducts();
            // This one unit, returned by mpnUOM for the gallon and cubic-feet pair, is shared by
            // the crop product, the tank container and the flow sensor.
            mpnUnits tankUnit = mpnUOM.GetUOM(mpnUnits.LiquidGallon, mpnUnits.CubicFeet).Unit;
            // The product goes into a fresh local collection rather than a shared one, so harvest
            // crops are not looked up or reused across calls.
            mpnCardProduct cardProduct = cardProducts.GetCardProduct(crop.Name, crop.Name, mpnProductType.HarvestParentCrop, mpnProductForm.Liquid, tankUnit);

            mpnCardContainer container = mpnCardContainer.GetContainer(machine, cardProduct, GrainTankRef, GrainTankRef);

            // Only these three operation types get a flow sensor tied to the grain tank; any other
            // type falls through with no flow sensor, since there is no default.
            switch (task.OperationType)
            {
                case CNHV2OperationType.ContinuousHarvest:
                    mpnCardSensor.GetCardSensor(cmpSeparator, container, "GrainFlow", "GrainFlow", "GrainFlow", tankUnit)
                        .AddSensorValue("GrainFlow", mpnSensorType.Measured);
                    break;
                case CNHV2OperationType.MassHarvest:
                    mpnCardSensor.GetCardSensor(cmpSeparator, container, "MassFlow", "MassFlow", "MassFlow", tankUnit)
                        .AddSensorValue("MassFlow", mpnSensorType.Measured);
                    break;
                case CNHV2OperationType.HarvestBall:
                    mpnCardSensor.GetCardSensor(cmpSeparator, container, "CottonFlow", "CottonFlow", "CottonFlow", tankUnit)
                        .AddSensorValue("CottonFlow", mpnSensorType.Measured);
                    break;
            }

            // Every type other than HarvestBall gets a moisture sensor, even one that got no flow
            // sensor above, while cotton gets turnout instead. Both sensors pass a null container,
            // so they are not tied to the tank.
            if (task.OperationType != CNHV2OperationType.HarvestBall)
            {
                mpnCardSensor.GetCardSensor(cmpSeparator, null, "Moisture", "Moisture", "Moisture", mpnUnits.Percent)
                    .AddSensorValue("Moisture", mpnSensorType.Measured);
            }
            else
            {
                mpnCardSensor.GetCardSensor(cmpSeparator, null, "Turnout", "Turnout", "Turnout", mpnUnits.Percent)
                    .AddSensorValue("Turnout", mpnSensorType.Measured);
            }

            mpnCardOperator.CreateOperator(task.OperatorName, machine);

            return machine;

        }

        /// <summary>
        /// When existingMachine is given, another master component is added to it, which lets
        /// several products share one machine. Otherwise a new machine is made from the task's
        /// implement name.
        /// </summary>
        internal static mpnCardMachine GetApplicationMachine(ICNHV2Dataset ds, Crop crop, ICNHV2Task task, mpnCardProduct cardProduct, mpnCardMachine existingMachine = null)
        {
            mpnCardMachine machine = existingMachine;
            if (machine == null)
            {
                machine = mpnCardMachine.GetMachine(task.ImplementName);
                machine.IdentifierData = GetIdentifierData(task);
            }

            string componentName = GetMasterComponentName(machine, cardProduct);
            GetMasterComponent(machine, componentName, ds, cardProduct);

            //for slave the container should be set to null
            foreach (var s in machine.AllSensors)
            {
                // Only sensors whose SlaveSensors list holds at least one entry lose their
                // container; sensors with a null or empty list keep theirs.
                if (s.SlaveSensors != null && s.SlaveSensors.Count > 0)
                {
                    s.Container = null;
                }
            }
            return machine;
        }

        /// <summary>
        /// Picks the master component name from the product. A seed product gives "Seeding", and a
        /// FertilizerWet product named Starter gives "FertilizerWet_Starter". With no product, the
        /// machine name is used.
        /// </summary>
        private static string GetMasterComponentName(mpnCardMachine machine, mpnCardProduct cardProduct)
        {
            string componentName = machine.Name;
            if (cardProduct != null)
            {
                if (cardProduct.Type == mpnProductType.Seed)
                {
                    componentName = "Seeding";
                }
                else
                {
                    componentName = cardProduct.Type.ToString() + "_" + cardProduct.Name;
                }
            }
            return componentName;
        }

        /// <summary>
        /// Lays out the component tree from the first dataset sample only: master, then sections,
        /// then subsections. Later samples are not read here.
        /// </summary>
        private static mpnCardComponent GetMasterComponent(mpnCardMachine machine, string componentName, ICNHV2Dataset ds, mpnCardProduct cardProduct)
        {
            ICNHV2DatasetSample fdSample = ds.DatasetSampleCollection[0];
            bool isFastDataType = ds.Type == CNHV2DatasetType.FastData;
            string srcRef = componentName;
            // The second Section argument follows tree depth: 0 for the master, 1 for each section
            // with index i, and 2 for each subsection with index j and its section index i.
            Section section = new Section(ds.ID, 0, 0);

            mpnCardComponent masterComponent = mpnCardComponent.GetComponent(machine, srcRef, componentName, fdSample.Width,
    GetPropertyValue(ds, CNHV2PropertyType.VehicleSpeed),
    GetPropertyValue(ds, CNHV2PropertyType.EngineSpeed), 0d,
    isFastDataType, section);

            // If the master already has children, new section names continue after them. With 2
            // existing children, the first new section is named Name-3.
            int numChildComponents = 0;
            if (masterComponent.ChildComponents != null)
            {
                numChildComponents += masterComponent.ChildComponents.Count;
            }

            if (fdSample.SampleSectionCollection != null)
            {
                int i = 0;

                int numSectionsRootComponent = 1 + numChildComponents;

                foreach (ICNHV2SampleSection sampleSection in fdSample.SampleSectionCollection)
                {
                    string ssName = masterComponent.Name + "-" + (numSectionsRootComponent);

                    double? overallWidth = (double?)GetPropertyValue(sampleSection, CNHV2PropertyType.Width);
                    double? overallOffset = (double?)GetPropertyValue(sampleSection, CNHV2PropertyType.LateralOffset);
                    // Converts the section's centre offset into its right edge measured from the
                    // master's offset. For width 6, offset 10 and master offset 4, the right edge
                    // is 13 and the stored offset is 9. If either value is missing, the offset is
                    // passed on as read, possibly null.
                    if (overallOffset != null && overallWidth != null)
                    {
                        double halfWidth = overallWidth.Value / 2;
                        double? overallRight = overallOffset + halfWidth;
                        double rootOffset = masterComponent.LateralOffset;
                        overallOffset = overallRight - rootOffset;
                    }

                    double heightOffset = 0;
                    Section sectionSampleSection = new Section(ds.ID, 1, i);

                    mpnCardComponent ssComponent = mpnCardComponent.GetComponent(masterComponent, ssName, ssName, overallWidth, overallOffset, 0d ,heightOffset, isFastDataType, sectionSampleSection);
                    // Sensors go on the section before its subsections are built, because each
                    // subsection copies its slave sensors from the sensors already on this
                    // section.
                    AddSensors(machine, ssComponent, cardProduct, sampleSection);

                    int j = 0;
                    // Subsection names extend the section name with a 1-based index, so the first
                    // subsection of Name-3 becomes Name-3-1.
                    foreach (ICNHV2SampleSubSection subSection in sampleSection.SampleSubSectionCollection)
                    {
                        string subCompName = string.Concat(ssName, "-", j + 1);

                        double? width = (double?)GetPropertyValue(subSection, CNHV2PropertyType.Width);
                        double? offset = (double?)GetPropertyValue(subSection, CNHV2PropertyType.LateralOffset);
                        if (offset != null && width != null)
                        {
                            double halfWidth = width.Value / 2;
                            double? right = offset + halfWidth;
                            // Uses the same right-edge conversion as for sections, but relative to
                            // the section's stored lateral offset instead of the master's.
                            double rootOffset = ssComponent.LateralOffset; 
                            offset = right - rootOffset;
                        }

                        double heightOffsetSubSection = 0;
                        Section section2 = new Section(ds.ID, 2, j, i);

                        mpnCardComponent subComponent = mpnCardComponent.GetComponent(ssComponent, subCompName, subCompName, width, offset, 0d, heightOffsetSubSection, isFastDataType, section2);
                        AddSensors(machine, subComponent, cardProduct, subSection);
                        j++;
                    }

                    i++;
                    numSectionsRootComponent++;
                }
            }

            return masterComponent;
        }


        /// <summary>
        /// Only a sample section gets measured sensors from its attributes. Subsections and other
        /// source types skip that block and only receive slave sensors copied from their parent.
        /// </summary>
        private static void AddSensors(mpnCardMachine machine, mpnCardComponent component, mpnCardProduct cardProduct, object srcComponent)
        {
            var appRateClassification = mpnCardProduct.GetSensorClassification(cardProduct);

            ICNHV2Attribute av = null;
            if (srcComponent is ICNHV2SampleSection)
            {
                ICNHV2SampleSection secComponent = srcComponent as ICNHV2SampleSection;
                foreach (ICNHV2Attribute a in secComponent.AttributeCollection)
                {
                    // TargetRate does not get its own sensor; it is added below as a target value
                    // on the product's rate sensor.
                    if (a.Type != CNHV2AttributeType.TargetRate)
                    {
                        AddMeasuredSensor(a, cardProduct, appRateClassification, machine, component);
                    }
                }

                if (secComponent.AttributeCollection.IsAttributeInColl(CNHV2AttributeType.TargetRate,
                    ref av))
                {
                    // The rate sensor is the first one carrying the product's classification,
                    // normally created by an AmountApplied attribute in the loop above. Without
                    // one, tar is null and the target rate is dropped.
                    var tar = component.Sensors.FirstOrDefault(s => s.Classification == appRateClassification);
                    if (tar != null)
                    {
                        tar.AddSensorValue("TargetRate", mpnSensorType.Target, CNHV2AttributeType.TargetRate);
                    }
                }
            }


            //master components have no parent so all of this code is only executed for submasters and grandmasters
            if (component.Parent != null && component.Parent is mpnCardComponent &&
                (component.Parent as mpnCardComponent).Sensors != null)
            {
                //all of the masterSensors are applySensors, they are not folly because the FastData does not contain the information
                foreach (mpnCardSensor compSensor in (component.Parent as mpnCardComponent).Sensors.Where(m => ShouldCreateSlaveSensor(component, m, appRateClassification)).ToList())
                {
                    // ToList evaluates the filter over every parent sensor before any slave is
                    // created. Each qualifying parent sensor then gets one slave on this
                    // component.
                    GetSlaveSensor(component, compSensor);
                }
            }
        }

        /// <summary>
        /// Maps one attribute type to a unit and classification and creates a measured sensor named
        /// from the component code, a colon and the classification. Only AmountApplied uses the
        /// product's unit and container. Any unlisted type keeps an empty classification and no
        /// unit.
        /// </summary>
        private static void AddMeasuredSensor(ICNHV2Attribute attribute, mpnCardProduct cardProduct, string appRateClassification, mpnCardMachine machine, mpnCardComponent component)
        {
            mpnCardContainer container = null;
            mpnUnits unit = mpnUnits.None;
            string classification = string.Empty;

            if (attribute.Type == CNHV2AttributeType.AmountApplied)
            {
                unit = cardProduct.AppUnit;
                classification = appRateClassification;
                container = GetContainer(machine, cardProduct);
            }
            else if (attribute.Type == CNHV2AttributeType.Singulation)
            {
                unit = mpnUnits.Percent;
                classification = "Singulation";
            }
            else if (attribute.Type == CNHV2AttributeType.Skips)
            {
                unit = mpnUnits.Percent;
                classification = "Skips";
            }
            else if (attribute.Type == CNHV2AttributeType.Multiples) 
            {
                unit = mpnUnits.Percent;
                classification = "Multiples";
            }
            else if (attribute.Type == CNHV2AttributeType.GroundContact) //I'm not sure this is in percentage, hardcoding the units for now
            {
                unit = mpnUnits.Percent;
                classification = "GroundContact";
            }
            else if (attribute.Type == CNHV2AttributeType.RowUnitRide)
            {
                unit = mpnUnits.Percent;
                classification = "RowUnitRide";
            }
            else if (attribute.Type == CNHV2AttributeType.DownForceActive)
            {
                unit = mpnUnits.Pound;
                classification = "DownForce";
            }
            else if (attribute.Type == CNHV2AttributeType.DownForceMargin)
            {
                unit = mpnUnits.Pound;
                classification = "DownForceMargin";
            }
            else if (attribute.Type == CNHV2AttributeType.CoefficientOfVariation)
            {
                unit = mpnUnits.None;
                classification = "CoefficientOfVariation";
            }
            else if (attribute.Type == CNHV2AttributeType.SoilMoisture)
            {
                unit = mpnUnits.None;
                classification = "SoilMoisture";
            }
            string compSenName = component.Code + ":" + classification;
            mpnCardSensor.GetCardSensor(component, container, classification, compSenName, classification, unit).AddSensorValue(classification, mpnSensorType.Measured, attribute.Type);
        }

        /// <summary>
        /// The slave takes its container, classification and unit from the master, and the master
        /// itself is passed in so the two stay linked. Its name is the component code, a colon and
        /// the classification.
        /// </summary>
        internal static mpnCardSensor GetSlaveSensor(mpnCardComponent component, mpnCardSensor masterSensor)
        {
            string compSenName = component.Code + ":" + masterSensor.Classification;
            return mpnCardSensor.GetCardSensor(component, masterSensor.Container, compSenName, compSenName, masterSensor.Classification, masterSensor.Unit, masterSensor);
        }

        /// <summary>
        /// True only when the master's classification equals the product classification and no
        /// sensor on the component already points to a master with the same Key. A null sensor list
        /// counts as having no such sensor.
        /// </summary>
        private static bool ShouldCreateSlaveSensor(mpnCardComponent component, mpnCardSensor master, string matchingClassification)
        {
            return (component.Sensors == null || component.Sensors.All(s => s.MasterSensor == null || s.MasterSensor.Key != master.Key)) && master.Classification == matchingClassification;
        }

        /// <summary>
        /// Gives one container per product, named after the product plus " Container" and
        /// referenced by the product Key. A null product yields no container.
        /// </summary>
        private static mpnCardContainer GetContainer(mpnCardMachine machine, mpnCardProduct cardProduct)
        {
            if (cardProduct != null)
            {
                string prodID = cardProduct.Key;
                return mpnCardContainer.GetContainer(machine, cardProduct, cardProduct.Name + " Container", prodID);
            }
            return null;
        }

        /// <summary>
        /// Returns the property's value as dynamic, or null when the property is absent. The
        /// section and subsection overloads below do the same against their own property
        /// collections.
        /// </summary>
        internal static dynamic GetPropertyValue(ICNHV2Dataset ds, CNHV2PropertyType propertyType)
        {
            ICNHV2Property property = null;
            if (ds.PropertyCollection.IsPropertyInColl(propertyType, ref property))
            {
                return property.Value;
            }

            return null;
        }

        internal static dynamic GetPropertyValue(ICNHV2SampleSection section, CNHV2PropertyType propertyType)
        {
            ICNHV2Property property = null;
            if (section.PropertyCollection.IsPropertyInColl(propertyType, ref property))
            {
                return property.Value;
            }

            return null;
        }

        internal static dynamic GetPropertyValue(ICNHV2SampleSubSection subSection, CNHV2PropertyType propertyType)
        {
            ICNHV2Property property = null;
            if (subSection.PropertyCollection.IsPropertyInColl(propertyType, ref property))
            {
                return property.Value;
            }

            return null;
        }
        #endregion

        #region Identifiers

        /// <summary>
        /// The vehicle name becomes a serial-number identifier and the implement name a product
        /// identification number. Empty names are skipped, so the list can be empty.
        /// </summary>
        private static List<mpnCardMachineIdentifier> GetIdentifierData(ICNHV2Task task)
        {
            List<mpnCardMachineIdentifier> identifierData = new List<mpnCardMachineIdentifier>();

            if (task.VehicleName.IsNotNullOrEmpty())
            {
                mpnCardMachineIdentifier tractorId = new mpnCardMachineIdentifier(mpnCardMachineIdentifier.mpnCardMachineIdentifierType.SerialNumber);
                tractorId.Name = task.VehicleName;
                identifierData.Add(tractorId);
            }

            if (task.ImplementName.IsNotNullOrEmpty())
            {
                mpnCardMachineIdentifier implementId = new mpnCardMachineIdentifier(mpnCardMachineIdentifier.mpnCardMachineIdentifierType.ProductIdentificationNumber);
                implementId.Name = task.ImplementName;
                identifierData.Add(implementId);
            }

            return identifierData;
        }
        #endregion

        #region Products

        /// <summary>
        /// Returns null when no product with that SUID is in the card. The SUID is passed by
        /// reference to the lookup, which affects only this method's copy.
        /// </summary>
        internal static ICNHV2Product GetProductFromSUID(ICNHV2Card card, string productSUID)
        {
            ICNHV2Product cnhProduct = null;
            card.ProductCollection.IsProductInColl(ref productSUID, ref cnhProduct);
            return cnhProduct;
        }

        /// <summary>
        /// Resolves a product and, for a mix, builds its elements by looking up each component by
        /// SUID and recursing. Components whose SUID is not found are skipped.
        /// </summary>
        internal static mpnCardProduct GetCardProduct(mpnCardProducts cardProducts, ICNHV2Product cnhProduct, ICNHV2Card card)
        {
            if (cnhProduct == null)
            {
                return null;
            }

            mpnCardProduct cardProduct = GetCardProduct(cardProducts, cnhProduct.Name, cnhProduct.SUID, cnhProduct.Usage, cnhProduct.Form, card);

            if (cnhProduct.IsMix)
            {
                cardProduct.Type = mpnProductType.ChemicalWet;
                mpnCardProduct mixParent = cardProduct;

                if (cnhProduct.ProductMixComponentCollection == null)
                {
                    // A mix with a null component collection throws here, so callers get an
                    // exception rather than a mix with no elements.
                    throw new ApplicationException("Product Mix " + cardProduct.Name + " is missing mix elements");
                }

                mpnCardProductMixElement carrier = null;
                double currentLargest = 0;
                foreach (ICNHV2ProductComp component in cnhProduct.ProductMixComponentCollection)
                {
                    ICNHV2Product productMixElementProduct = GetProductFromSUID(card, component.SUID);
                    if (productMixElementProduct != null)
                    {
                        mpnCardProductMixElement mixElement = new mpnCardProductMixElement();
                        mixElement.MixElementProduct = GetCardProduct(cardProducts, productMixElementProduct, card);

                        //determine max amount for carrier
                        if (component.Amount > currentLargest)
                        {
                            carrier = mixElement;
                            currentLargest = component.Amount;
                        }

                        if (cnhProduct.IsFormula)
                        {
                            // For a formula, the amount is the element's own rate. For example,
                            // amount 2 with a mix total of 10 gives a composition factor of 0.2,
                            // and a total of zero leaves the factor unset.
                            mixElement.SolutionRate = component.Amount;
                            mixElement.SolutionRateUnit = mixElement.MixElementProduct.AppUnit;
                            mixElement.CarrierRateUnit = mixParent.AppUnit;

                            if (cnhProduct.MixTotalAmount > 0)
                            {
                                mixElement.MixCompositionFactor = mixElement.SolutionRate / cnhProduct.MixTotalAmount;
                            }
                        }
                        else
                        {
                            // Otherwise, the amount is a fraction of the mix total. Amount 0.25
                            // with total 40 gives a rate of 10 in the mix's unit and a factor of
                            // 0.25.
                            mixElement.SolutionRate = component.Amount * cnhProduct.MixTotalAmount;
                            mixElement.SolutionRateUnit = mixParent.AppUnit;
                            mixElement.CarrierRateUnit = mixParent.AppUnit;
                            mixElement.MixCompositionFactor = component.Amount;
                        }

                        mixParent.MixElements.Add(mixElement);
                    }
                }
                mixParent.Carrier = carrier;
            }

            return cardProduct;
        }

        internal static mpnCardProduct GetCardProduct(mpnCardProducts cardProducts, string name, string suid, CNHV2ProductUsage usage, CNHV2ProductForm form, ICNHV2Card card)
        {
            // Products are matched by Code against the SUID. SingleOrDefault throws if two
            // products share that code, and a newly created product is added so later calls reuse
            // it.
            mpnCardProduct cardProduct = cardProducts.SingleOrDefault(cp => cp.Code == suid);
            if (cardProduct == null)
            {
                cardProduct = new mpnCardProduct(name, suid);
                cardProduct.Type = GetProductType(usage, form);
                // Single, Combo and Volume forms become liquid per acre, Dry becomes solid pounds
                // per acre, and Seed becomes seeds per acre. Mass uses pounds per acre but is
                // given Seed form.
                switch (form)
                {
                    case CNHV2ProductForm.Single:
                    case CNHV2ProductForm.Combo:
                    case CNHV2ProductForm.Volume:
                        cardProduct.AppUnit = mpnUOM.GetUOM(mpnUnits.LiquidGallon, mpnUnits.Acre).Unit;
                        cardProduct.Form = mpnProductForm.Liquid;
                        break;
                    case CNHV2ProductForm.Dry:
                        cardProduct.AppUnit = mpnUOM.GetUOM(mpnUnits.SolidPound, mpnUnits.Acre).Unit;
                        cardProduct.Form = mpnProductForm.Solid;
                        break;
                    case CNHV2ProductForm.Seed:
                        cardProduct.AppUnit = mpnUOM.GetUOM(mpnUnits.Seed, mpnUnits.Acre).Unit;
                        cardProduct.Form = mpnProductForm.Seed;
                        break;
                    case CNHV2ProductForm.Mass:
                        cardProduct.AppUnit = mpnUOM.GetUOM(mpnUnits.SolidPound, mpnUnits.Acre).Unit;
                        cardProduct.Form = mpnProductForm.Seed;
                        break;
                    default:
                        cardProduct.AppUnit = mpnUOM.GetUOM(mpnUnits.None, mpnUnits.Acre).Unit;
                        cardProduct.Form = mpnProductForm.None;
                        break;
                }

                cardProducts.Add(cardProduct);
            }

            return cardProduct;
        }

        /// <summary>
        /// Each of the five listed apply usages maps to FertilizerWet, seeding maps to Seed, and
        /// treatment mix maps to FertilizerDry. Blank, unknown or unlisted usages fall back on the
        /// form, giving Seed for Seed or Volume forms and None for all others.
        /// </summary>
        private static mpnProductType GetProductType(CNHV2ProductUsage cnhUsage, CNHV2ProductForm cnhForm)
        {
            switch (cnhUsage)
            {
                case CNHV2ProductUsage.ApplyFertilizer:
                case CNHV2ProductUsage.ApplyInsecticide:
                case CNHV2ProductUsage.ApplyHerbicide:
                case CNHV2ProductUsage.ApplyFungicide:
                case CNHV2ProductUsage.ApplyGroundInoculant:
                    return mpnProductType.FertilizerWet;
                case CNHV2ProductUsage.ApplySeeding:
                    return mpnProductType.Seed;
                case CNHV2ProductUsage.ApplyTreatmentMix:
                    return mpnProductType.FertilizerDry;
                case CNHV2ProductUsage.ApplyBlank:
                case CNHV2ProductUsage.Unknown:
                default:
                    if (cnhForm == CNHV2ProductForm.Seed || cnhForm == CNHV2ProductForm.Volume)
                    {
                        return mpnProductType.Seed;
                    }

                    return mpnProductType.None;
            }
        }

        #endregion

    }
}
