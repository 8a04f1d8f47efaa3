/*
 * Adjusts the shared ADAPT-to-card resource building for ISO task data: it names tasks, works out
 * which products belong to an operation, and reshapes the machines the base factory builds.
 * Application machines and master components both take a separate path when every section's
 * configuration is a SectionConfiguration. Harvesters get their sensor classifications re-derived,
 * certain yield sensors detached from their containers, and some grain-flow sensors reclassified
 * by section depth. The rate sensor codes added here and the sensor names detached in GetHarvester
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;

namespace TorraNor.LandeFen.CardManagers.ISO
{
  public class ISOResourceFactory : ADAPTResourceFactory
  {
    public override mpnCardMachine GetMachine(
      ApplicationDataModel model,
      string regionKey,
      ADAPTImplement implementData,
      mpnCardMachine existingMachine,
      mpnCardProducts cardProducts,
      OperationData operation,
      string operatorName,
      bool isHarvest)
    {
      // The existingMachine argument is not forwarded; the base always receives null in its place.
      return base.GetMachine(model, regionKey, implementData, (mpnCardMachine) null, cardProducts, operation, operatorName, isHarvest);
    }

    public override string GetTaskName(
      LoggedData loggedData,
      OperationTypeEnum operationType)
    {
      // A non-empty Description wins; otherwise the first operation's type names the task, e.g.
      // Harvesting gives "Harvesting task", and no operations gives "Unknown Task".
      if (loggedData.Description.IsNotNullOrEmpty())
        return loggedData.Description;
      OperationData operationData = loggedData.OperationData.FirstOrDefault<OperationData>();
      return operationData == null ? "Unknown Task" : Enum.GetName(typeof (OperationTypeEnum), (object) operationData.OperationType) + " task";
    }

    public override ADAPTImplement GetADAPTImplement(
      ApplicationDataModel model,
      ADAPTCardFile cardFile,
      LoggedData loggedData,
      OperationData operation)
    {
      // The cast requires an ISOCardFile; any other card file throws InvalidCastException. One
      // implementation value gets a plain ADAPTImplement, every other value gets ISOImplementData.
      return ((ISOCardFile) cardFile).Implementation == ISOImplementation.CNH ? new ADAPTImplement(model.Catalog, operation, cardFile.ImplementName) : (ADAPTImplement) new ISOImplementData(operation, loggedData, cardFile, this, model);
    }

    public override List<string> GetRateSensorCodes()
    {
      // Extends the base list with three more codes; E10C and vrYieldWetMass are also among the
      // sensor names GetHarvester pulls out of containers.
      List<string> rateSensorCodes = base.GetRateSensorCodes();
      rateSensorCodes.Add("vrYieldWetMass");
      rateSensorCodes.Add("0057");
      rateSensorCodes.Add("E10C");
      return rateSensorCodes;
    }

    public override IEnumerable<Product> GetAdaptProducts(Catalog catalog, OperationData operationDatum)
    {
      // Explicit product IDs take precedence; the result can be empty if none match a catalog
      // product's reference ID.
      if (operationDatum.ProductIds.Any())
        return catalog.Products.Where<Product>((Func<Product, bool>) (p => operationDatum.ProductIds.Contains(p.Id.ReferenceId)));
      // A harvest with exactly one crop in the catalog gets a synthetic product named after that
      // crop instead of a catalog product.
      if ((operationDatum.OperationType == OperationTypeEnum.Harvesting || operationDatum.OperationType == OperationTypeEnum.ForageHarvesting) && catalog.Crops.Count == 1)
        return new HarvestedCommodityProduct()
        {
          Description = catalog.Crops.Single<Crop>().Name,
          CropId = catalog.Crops.Single<Crop>().Id.ReferenceId
        }.ToEnumerable<HarvestedCommodityProduct>();
      // Matches whole entries of the comma-separated list, so "3,7,12" matches operation 7 but not
      // operation 1.
      IEnumerable<Product> source = catalog.Products.Where<Product>((Func<Product, bool>) (p => p.ContextItems.Any<ContextItem>((Func<ContextItem, bool>) (c => c.Code == "OperationDataIDs" && ((IEnumerable<string>) c.Value.Split(',')).Contains<string>(operationDatum.Id.ReferenceId.ToString())))));
      // The query is lazy, so it runs once here and again whenever the caller enumerates it.
      if (source.Any<Product>())
        return source;
      // A lone catalog product is assumed to belong to any operation not matched above.
      if (catalog.Products.Count == 1)
        return catalog.Products;
      Product product;
      // Nothing matched, so a placeholder product is chosen by operation type.
      if (operationDatum.OperationType == OperationTypeEnum.Harvesting || operationDatum.OperationType == OperationTypeEnum.ForageHarvesting)
      {
        product = (Product) new HarvestedCommodityProduct()
        {
          Description = "Unknown Crop",
          Form = ProductFormEnum.Solid
        };
      }
      else if (operationDatum.OperationType == OperationTypeEnum.SowingAndPlanting)
      {
        product = (Product) new CropVarietyProduct()
        {
          // The variety takes the crop's name only when the catalog holds exactly one crop.
          Description = catalog.Crops.Count == 1 ? catalog.Crops.Single<Crop>().Name : "Unknown Variety",
          Form = ProductFormEnum.Solid
        };
      }
      else
      {
        product = (Product) new GenericProduct();
        product.Description = "Unknown Product";
      }
      // Every fallback path yields exactly one product.
      return product.ToEnumerable<Product>();
    }

    public override mpnCardMachine GetApplicationMachine(
      ApplicationDataModel model,
      string regionKey,
      ADAPTImplement implementData,
      mpnCardMachine existingMachine,
      mpnCardProducts cardProducts,
      OperationData operation,
      string operatorName)
    {
      mpnCardMachine applicationMachine = base.GetApplicationMachine(model, regionKey, implementData, existingMachine, cardProducts, operation, operatorName);
      // All is also true when there are no sections.
      if (implementData.Sections.All<ADAPTSection>((Func<ADAPTSection, bool>) (s => s.DeviceElementConfiguration is SectionConfiguration)))
      {
        // The first component becomes the parent, and any children it already held are replaced.
        mpnCardComponent element = applicationMachine.Components.First<mpnCardComponent>();
        element.ChildComponents = new mpnCardComponents();
        // The other components get this parent but also remain in the machine's Components list.
        foreach (mpnCardComponent component in applicationMachine.Components.Skip<mpnCardComponent>(1))
        {
          component.Parent = (mpnFieldOpResource) element;
          element.ChildComponents.Add(component);
        }
      }
      return applicationMachine;
    }

    public override mpnCardMachine GetHarvester(
      ApplicationDataModel model,
      string regionKey,
      ADAPTImplement adaptMachine,
      mpnCardMachine existingMachine,
      mpnCardProducts cardProducts,
      OperationData operation,
      string operatorName)
    {
      mpnCardMachine harvester = base.GetHarvester(model, regionKey, adaptMachine, existingMachine, cardProducts, operation, operatorName);
      // These overrides steer the starch and sugar representations to specific classifications
      // during the pass below.
      List<RepresentationClassificationOverride> representationOverrides = new List<RepresentationClassificationOverride>()
      {
        new RepresentationClassificationOverride(SensorTargetClassifications.Starch, "Current starch"),
        new RepresentationClassificationOverride(SensorTargetClassifications.Sugar, "Current sugar")
      };
      foreach (mpnCardSensor allSensor in harvester.AllSensors)
        allSensor.Classification = mpnSensorClassifications.GetSensorClassificationFromRepresentationCode(allSensor.Classification, (IEnumerable<RepresentationClassificationOverride>) representationOverrides);
      // Matches are collected into a list before removal, because removing from container.Sensors
      // while the Where query enumerates it would break the enumeration.
      using (IEnumerator<mpnCardContainer> enumerator = harvester.AllContainers.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          mpnCardContainer container = enumerator.Current;
          List<mpnCardSensor> mpnCardSensorList = new List<mpnCardSensor>();
          foreach (mpnCardSensor source in container.Sensors.Where<mpnCardSensor>((Func<mpnCardSensor, bool>) (s => s.Name == "E10C" || s.Name == "Delta Grain" || s.Name == "vrYieldWetMass")))
            mpnCardSensorList.Add(source);
          mpnCardSensorList.ForEach((Action<mpnCardSensor>) (s => container.Sensors.Remove(s)));
          // Clears the back-reference so detached sensors no longer point at their old container.
          mpnCardSensorList.ForEach((Action<mpnCardSensor>) (s => s.Container = (mpnCardContainer) null));
        }
      }
      // Runs after the container pass, so detached sensors no longer belong to any container,
      // though they may still sit on a component.
      List<mpnCardComponent> list = harvester.AllComponents.Where<mpnCardComponent>((Func<mpnCardComponent, bool>) (component => component.Sensors.Any<mpnCardSensor>((Func<mpnCardSensor, bool>) (s => s.Classification == "GrainFlow")))).ToList<mpnCardComponent>();
      if (list.Any<mpnCardComponent>())
      {
        // The first match sets the reference depth; e.g. grain-flow components at depths 1, 2, 2
        // leave depth 1 as GrainFlow and turn both depth-2 ones into RawGrainFlow.
        int topDepth = ISOResourceFactory.GetDepth(list.First<mpnCardComponent>());
        foreach (mpnCardComponent component in list.Where<mpnCardComponent>((Func<mpnCardComponent, bool>) (c => ISOResourceFactory.GetDepth(c) > topDepth)))
        {
          foreach (mpnCardSensor sensor in (Collection<mpnCardSensor>) component.Sensors)
          {
            if (sensor.Classification == "GrainFlow")
              sensor.Classification = "RawGrainFlow";
          }
        }
      }
      return harvester;
    }

    /// <summary>
    /// Requires SrcObject to be an ADAPTSection; anything else throws InvalidCastException.
    /// </summary>
    private static int GetDepth(mpnCardComponent component) => ((ADAPTSection) component.SrcObject).Depth;

    public override mpnCardComponent GetMasterComponent(
      mpnCardMachine machine,
      ADAPTImplement implementData,
      string name)
    {
      // Same section test as GetApplicationMachine; the master's width is the sum of the section
      // widths, e.g. 3 m, 3 m and 6 m give 12 m.
      if (implementData.Sections.All<ADAPTSection>((Func<ADAPTSection, bool>) (s => s.DeviceElementConfiguration is SectionConfiguration)))
      {
        mpnCardComponent component = mpnCardComponent.GetComponent((mpnFieldOpResource) machine, name, name);
        component.Width = implementData.Sections.Sum<ADAPTSection>((Func<ADAPTSection, double>) (s => s.Width));
        component.WidthMode = mpnSourceModes.mpnSourceValue;
        component.EngagedMode = mpnSourceModes.mpnSourceValue;
        return component;
      }
      return base.GetMasterComponent(machine, implementData, name);
    }
  }
}
