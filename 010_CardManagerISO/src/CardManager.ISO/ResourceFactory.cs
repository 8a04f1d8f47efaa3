/*
 * Adjusts the shared ADAPT resource factory for ISO card data by overriding how logged ADAPT
 * operations become card machines, task names, products and rate sensor codes. Most overrides call
 * the base implementation first and then reshape its result. Implement data for each operation is
 * wrapped in ISOImplementData, which is given this factory. For application machines, the master
 * component and its children are built only when every section carries a SectionConfiguration. For
 * harvesters, rate sensors are detached and grain-flow sensors are relabelled by section depth.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;
using System.ComponentModel.Composition;
using TorraNor;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class ResourceFactory : ADAPTResourceFactory
    {
        #region Overrides of ADAPTResourceFactory

        /// <summary>
        /// The caller's existingMachine is dropped and null is passed to the base instead, so the
        /// base works without any existing machine here.
        /// </summary>
        public override mpnCardMachine GetMachine(ApplicationDataModel model, string regionKey,
                                                   ADAPTImplement implementData, mpnCardMachine existingMachine,
                                                   mpnCardProducts cardProducts, OperationData operation, AgGateway.ADAPT.ApplicationDataModel.Logistics.Person person, 
                                                   bool isHarvest)
        {
            return base.GetMachine(model, regionKey, implementData, null, cardProducts, operation, person, isHarvest);
        }

        /// <summary>
        /// Uses the description when it has text, otherwise the first operation's type name plus "
        /// task", so Harvesting gives "Harvesting task"; with no operation data the result is
        /// "Unknown Task".
        /// </summary>
        public override string GetTaskName(LoggedData loggedData, AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum operationType)
        {
            if (loggedData.Description.IsNotNullOrEmpty())
            {
                return loggedData.Description;
            }
            var firstOperationDatum = loggedData.OperationData.FirstOrDefault();
            return firstOperationDatum != null ? Enum.GetName(typeof(AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum), firstOperationDatum.OperationType) + " task" : "Unknown Task";
        }

        /// <summary>
        /// Each call builds a fresh ISOImplementData tied to this factory, so implement data is
        /// never shared between operations.
        /// </summary>
        public override ADAPTImplement GetADAPTImplement(ADAPTCardFile cardFile, OperationData operation)
        {
            return new ISOImplementData(operation, cardFile, this);
        }

        public override List<string> GetRateSensorCodes()
        {
            // Adds three codes on top of the base list; E10C and vrYieldWetMass are also among the
            // sensor names that GetHarvester strips from containers.
            var sensorCodes = base.GetRateSensorCodes();
            sensorCodes.Add("vrYieldWetMass");
            sensorCodes.Add("0057");
            sensorCodes.Add("E10C");
            return sensorCodes;
        }
        #endregion

        /// <summary>
        /// Products are resolved in a fixed order: explicit product ids, then a single catalog crop
        /// for harvesting, then catalog products tagged with this operation, then a typed
        /// placeholder.
        /// </summary>
        public override IEnumerable<AgGateway.ADAPT.ApplicationDataModel.Products.Product> GetAdaptProducts(AgGateway.ADAPT.ApplicationDataModel.ADM.Catalog catalog, OperationData operationDatum)
        {
            if (operationDatum.ProductIds.Any())
            {
                // Returns a lazy query that keeps only catalog products whose Id.ReferenceId
                // appears in the operation's ProductIds.
                return catalog.Products.Where(p => operationDatum.ProductIds.Contains(p.Id.ReferenceId));

            }
            else if (operationDatum.OperationType == AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum.Harvesting && catalog.Crops.Count == 1)
            {
                // Single cannot throw here because the branch requires exactly one crop.
                var crop = catalog.Crops.Single();
                var harvestedProduct = new AgGateway.ADAPT.ApplicationDataModel.Products.HarvestedCommodityProduct()
                {
                    Description = crop.Name,
                    CropId = crop.Id.ReferenceId
                };
                return harvestedProduct.ToEnumerable();

            }
            else
            {
                // The OperationDataIDs value is split on commas and compared exactly, so "3,7"
                // matches id 7 but not 37, and "3, 7" does not match 7 because of the space.
                var anyMatchingProducts = catalog.Products.Where(p => p.ContextItems.Any(c => c.Code == "OperationDataIDs" && c.Value.Split(',').Contains(operationDatum.Id.ReferenceId.ToString())));
                if (anyMatchingProducts.Any()) { return anyMatchingProducts; }

                // The cast on the middle branch gives all three conditional results the common
                // Product type; ForageHarvesting receives the crop placeholder, but only plain
                // Harvesting can reach the single-crop branch above.
                AgGateway.ADAPT.ApplicationDataModel.Products.Product unknownProduct =
                    operationDatum.OperationType == AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum.Harvesting ||
                            operationDatum.OperationType == AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum.ForageHarvesting
                        ? new AgGateway.ADAPT.ApplicationDataModel.Products.HarvestedCommodityProduct() { Description = "Unknown Crop", Form = AgGateway.ADAPT.ApplicationDataModel.Products.ProductFormEnum.Solid }
                        : operationDatum.OperationType == AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum.SowingAndPlanting ?
                            (AgGateway.ADAPT.ApplicationDataModel.Products.Product)new AgGateway.ADAPT.ApplicationDataModel.Products.CropVarietyProduct() { Description = "Unknown Variety", Form = AgGateway.ADAPT.ApplicationDataModel.Products.ProductFormEnum.Solid }
                        : new AgGateway.ADAPT.ApplicationDataModel.Products.GenericProduct() { Description = "Unknown Product" };
                return unknownProduct.ToEnumerable();
            }

        }

        public override mpnCardMachine GetApplicationMachine(ApplicationDataModel model, string regionKey, ADAPTImplement implementData,
                                                              mpnCardMachine existingMachine,
                                                              mpnCardProducts cardProducts,
                                                              OperationData operation, AgGateway.ADAPT.ApplicationDataModel.Logistics.Person person)
        {
            mpnCardMachine machine = base.GetApplicationMachine(model, regionKey, implementData, existingMachine, cardProducts, operation, person);

            // All is true for an empty section list, so First below needs the base machine to hold
            // at least one component.
            if (implementData.Sections.All(s => s.DeviceElementConfiguration is AgGateway.ADAPT.ApplicationDataModel.Equipment.SectionConfiguration))
            {
                var master = machine.Components.First();
                // Any existing child list on the master is replaced, and every later component
                // becomes its child.
                master.ChildComponents = new mpnCardComponents();
                foreach (var section in machine.Components.Skip(1))
                {
                    section.Parent = master;
                    master.ChildComponents.Add(section);
                }
            }


            return machine;
        }
        public override mpnCardMachine GetHarvester(ApplicationDataModel model, string regionKey, ADAPTImplement adaptMachine,
                                                   mpnCardMachine existingMachine,
                                                   mpnCardProducts cardProducts, OperationData operation, AgGateway.ADAPT.ApplicationDataModel.Logistics.Person person)
        {
            mpnCardMachine harvester = base.GetHarvester(model, regionKey, adaptMachine, existingMachine, cardProducts, operation, person);

            foreach (var container in harvester.AllContainers)
            {
                var rateSensors = new List<mpnCardSensor>();
                // Matching sensors are gathered first and removed afterwards, so the container's
                // sensor collection is not changed while the Where query is enumerating it.
                foreach (var sensor in container.Sensors.Where(s => s.Name == "E10C" || s.Name == "Delta Grain" || s.Name == "vrYieldWetMass"))
                {
                    rateSensors.Add(sensor);
                }
                rateSensors.ForEach(s => container.Sensors.Remove(s));
                rateSensors.ForEach(s => s.Container = null);
            }

            // The depth of the first grain-flow component is the reference; for example, with
            // depths 1 then 2, the depth-2 component's GrainFlow sensors become RawGrainFlow. If a
            // deeper component comes first, shallower ones keep GrainFlow.
            var grainChain = harvester.AllComponents.Where(component => component.Sensors.Any(s => s.Classification == "GrainFlow")).ToList();
            if (grainChain.Any())
            {
                var topDepth = GetDepth(grainChain.First());
                foreach (var component in grainChain.Where(c => GetDepth(c) > topDepth))
                {
                    foreach (var sensor in component.Sensors)
                    {
                        if (sensor.Classification == "GrainFlow")
                        {
                            sensor.Classification = "RawGrainFlow";
                        }
                    }
                }
            }

            return harvester;
        }

        private int GetDepth(mpnCardComponent component)
        {
            // The cast throws if SrcObject is not an ADAPTSection.
            return ((ADAPTSection)component.SrcObject).Depth;
        }
        /// <summary>
        /// With all SectionConfiguration sections, the master's width is the sum of section widths,
        /// so three 6-unit sections give 18. Width and engaged modes are set to Override; otherwise
        /// the base decides.
        /// </summary>
        public override mpnCardComponent GetMasterComponent(mpnCardMachine machine, ADAPTImplement implementData, string name)
        {
            if (implementData.Sections.All(s => s.DeviceElementConfiguration is AgGateway.ADAPT.ApplicationDataModel.Equipment.SectionConfiguration))
            {
                mpnCardComponent component = mpnCardComponent.GetComponent(machine, name, name);
                component.Width = implementData.Sections.Sum(s => s.Width);
                component.WidthMode = mpnSourceModes.Override;
                component.EngagedMode = mpnSourceModes.Override;
                return component;
            }


            return base.GetMasterComponent(machine, implementData, name);
        }

    }
}
