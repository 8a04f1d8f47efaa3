/*
 * Maps field-operation metadata read from JSON onto the card model of machines, components,
 * containers, sensors and products. GetProductLookup turns the metadata into a ProductLookup,
 * whose indexer returns the product for a variety. GetSensor then finds or builds the component
 * tree and sensor for a section and product under a machine from GetApplicationMachine.
 * GetApplicationMachine must come first, because GetSensor reads the FieldOpMachineData it stores
 * on the machine. The two harvester methods build fixed combine layouts on their own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using Newtonsoft.Json;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	/// <summary>
	/// JSON shape of one field operation's metadata; the "MachineUsage" object is read into
	/// Machines, keyed by the JSON property names.
	/// </summary>
	public class FieldOpMetadata
	{
		[JsonProperty("ClientID")]
		public Guid ClientID { get; set; }

		[JsonProperty("ClientName")]
		public string ClientName { get; set; }

		[JsonProperty("FarmID")]
		public Guid FarmID { get; set; }

		[JsonProperty("FarmName")]
		public string FarmName { get; set; }

		[JsonProperty("FieldID")]
		public Guid FieldID { get; set; }

		[JsonProperty("FieldName")]
		public string FieldName { get; set; }

		[JsonProperty("Operation")]
		public string Operation { get; set; }

		[JsonProperty("CropSeason")]
		public int CropSeason { get; set; }

		[JsonProperty("CropToken")]
		public string CropToken { get; set; }

		[JsonProperty("FieldOperationId")]
		public string FieldOperationId { get; set; }

		[JsonProperty("FieldOperationStartDate")]
		public DateTime FieldOperationStartDate { get; set; }

		[JsonProperty("Product")]
		public FieldOpMetadataProduct Product { get; set; }

		[JsonProperty("DataAttributes")]
		public FieldOpMetadataAttributes DataAttributes { get; set; }

		[JsonProperty("MachineUsage")]
		public Dictionary<string, FieldOpMetadataMachine> Machines { get; set; }
	}

	/// <summary>
	/// Attribute list that can also be searched by name. With duplicate names the indexer returns
	/// the first match, and it returns null when the name is absent, so callers must handle null.
	/// </summary>
	public class FieldOpMetadataAttributes : List<FieldOpMetadataAttribute>
	{
		public FieldOpMetadataAttribute this[string name]
		{
			get { return this.FirstOrDefault(a => a.Name == name); }
		}

		public bool Has(string name)
		{
			return this.Any(a => a.Name == name);
		}
	}

	public class FieldOpMetadataAttribute
	{
		[JsonProperty("Name")]
		public string Name { get; set; }

		[JsonProperty("Description")]
		public string Description { get; set; }

		[JsonProperty("Unit")]
		public string UnitString { get; set; }

		/// <summary>
		/// Resolved from UnitString on every read and never serialized.
		/// </summary>
		[JsonIgnore]
		public mpnUnits Unit
		{
			get { return mpnUOM.GetUnit(UnitString); }
		}
	}

	public class FieldOpMetadataProduct
	{
		[JsonProperty("ProductName")]
		public string ProductName { get; set; }

		[JsonProperty("BrandName")]
		public string BrandName { get; set; }

		/// <summary>
		/// Reading true here sends GetProductLookup down its tank-mix branch.
		/// </summary>
		[JsonProperty("TankMix")]
		public bool IsTankMix { get; set; }

		[JsonProperty("Rate")]
		public FieldOpMetadataProductRate Rate { get; set; }

		[JsonProperty("Components")]
		public List<FieldOpMetadataProductComponent> Components { get; set; }
	}

	public class FieldOpMetadataProductRate
	{
		[JsonProperty("Value")]
		public double Value { get; set; }

		[JsonProperty("Unit")]
		public string UnitString { get; set; }

		[JsonIgnore]
		public mpnUnits Unit
		{
			get { return mpnUOM.GetUnit(UnitString); }
		}
	}

	/// <summary>
	/// In a tank mix the first component with IsCarrier set becomes the carrier. Components after
	/// it that are also carriers are skipped, and a mix with no carrier makes First throw.
	/// </summary>
	public class FieldOpMetadataProductComponent
	{
		[JsonProperty("Carrier")]
		public bool IsCarrier { get; set; }

		[JsonProperty("Name")]
		public string Name { get; set; }

		[JsonProperty("Rate")]
		public FieldOpMetadataProductRate Rate { get; set; }
	}

	public class FieldOpMetadataMachine
	{
		[JsonProperty("MachineId")]
		public string ID { get; set; }

		[JsonProperty("MachineSerial")]
		public string Serial { get; set; }
	}

	public class FieldOpResourceFactory
	{
		/// <summary>
		/// Codes shared by both harvester layouts for the combine machine, its header component and
		/// its grain tank container.
		/// </summary>
		internal const string CombineRef = "GSCombine";
		internal const string SeparatorRef = "/Separator";
		internal const string GrainTankRef = "/GrainTank";

		/// <summary>
		/// Builds a combine with a "Separator" header whose width and engaged state are required
		/// inputs. It adds one crop product in a yield unit and a grain-tank container for it. The
		/// flow sensor feeds that container, while the moisture sensor has no container.
		/// </summary>
		internal static mpnCardMachine GetHarvester(string crop)
		{
			mpnCardMachine machine = mpnCardMachine.GetMachine(CombineRef);

			mpnCardComponent header = mpnCardComponent.GetComponent(machine, "Separator",
				SeparatorRef);
			header.WidthMode = mpnSourceModes.Required;
			header.EngagedMode = mpnSourceModes.Required;

			mpnCardProducts products = new mpnCardProducts();
			mpnUnits uom = mpnUOM.GetUOM(mpnUnits.CropYieldBushelsPerAcre,
				mpnUnits.CropYieldMassPerArea_KilogramsPerHectare).Unit;
			mpnCardProduct product = products.GetCardProduct(crop, crop, mpnProductType.Crop,
				mpnProductForm.Dry, uom, 1.0);
			mpnCardContainer container = mpnCardContainer.GetContainer(machine, product,
				GrainTankRef, GrainTankRef);

			mpnCardSensor.GetCardSensor(header, container, "GrainFlow", "GrainFlow", "GrainFlow",
					uom)
				.AddSensorValue("GrainFlow", mpnSensorType.PlantProductWeight);

			mpnCardSensor.GetCardSensor(header, null, "GrainMoisture", "GrainMoisture",
					"GrainMoisture", mpnUnits.Moisture_Fraction)
				.AddSensorValue("GrainMoisture", mpnSensorType.PlantProductWeight);

			return machine;
		}

		/// <summary>
		/// Same layout as GetHarvester, but with a "Picker" header, a fixed "Cotton" product and a
		/// Turnout sensor in place of moisture, still in the fraction unit.
		/// </summary>
		internal static mpnCardMachine GetCottonHarvester()
		{
			mpnCardMachine machine = mpnCardMachine.GetMachine(CombineRef);

			mpnCardComponent header = mpnCardComponent.GetComponent(machine, "Picker",
				SeparatorRef);
			header.WidthMode = mpnSourceModes.Required;
			header.EngagedMode = mpnSourceModes.Required;

			mpnCardProducts products = new mpnCardProducts();
			mpnUnits uom = mpnUOM.GetUOM(mpnUnits.CropYieldBushelsPerAcre,
				mpnUnits.CropYieldMassPerArea_KilogramsPerHectare).Unit;
			mpnCardProduct product = products.GetCardProduct("Cotton", "Cotton",
				mpnProductType.Crop, mpnProductForm.Dry, uom, 1.0);
			mpnCardContainer container = mpnCardContainer.GetContainer(machine, product,
				GrainTankRef, GrainTankRef);

			mpnCardSensor.GetCardSensor(header, container, "CottonFlow", "CottonFlow",
					"CottonFlow", uom)
				.AddSensorValue("CottonFlow", mpnSensorType.PlantProductWeight);

			mpnCardSensor.GetCardSensor(header, null, "Turnout", "Turnout",
					"Turnout", mpnUnits.Moisture_Fraction)
				.AddSensorValue("Turnout", mpnSensorType.PlantProductWeight);

			return machine;
		}

		/// <summary>
		/// The machine width comes from the data, and the data is kept as SrcObject. GetSensor
		/// later casts SrcObject back to FieldOpMachineData to read the operation metadata.
		/// </summary>
		internal static mpnCardMachine GetApplicationMachine(FieldOpMachineData machineData)
		{
			mpnCardMachine machine = mpnCardMachine.GetMachine("Machine");
			machine.SrcObject = machineData;
			machine.WidthInMeters = machineData.MachineWidth;
			machine.IdentifierData = new List<mpnCardMachineIdentifier>
			{
				new mpnCardMachineIdentifier(
					mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Serial)
				{
					SerialNumber = machineData.Serial
				}
			};

			return machine;
		}

		/// <summary>
		/// Returns the sensor for one section and product, reusing components and sensors found by
		/// name, so repeated calls with the same inputs return the same sensor. Seed goes under
		/// "Seeding" and then "Seeding, section N", split by variety when needed. Other products go
		/// under "{Type} {Name}" and then ", section N".
		/// </summary>
		internal static mpnCardSensor GetSensor(mpnCardMachine machine, Section section,
			mpnCardProduct product)
		{
			if (product.Type == mpnProductType.Seed)
			{
				mpnCardComponent component = GetOrAddComponent("Seeding");
				mpnCardComponent cardComponent = GetOrAddComponent($"Seeding, section {section.ID}",
					component, section.Width, section.LateralOffset);
				// Once a section has variety children, each new variety gets a child of its own.
				if (cardComponent.ChildComponents?.Count > 0)
				{
					mpnCardComponent cardComponent1 = GetOrAddComponent(
						$"Seeding, section {section.ID}, variety {product.Name}",
						cardComponent, section.Width);
					return GetOrAddSensor(cardComponent1, GetContainer());
				}

				// The section holds a sensor directly. If it is for the same product code it is
				// reused. Otherwise the section is split: for section 3 holding variety A, a call
				// for B moves A's sensor to "Seeding, section 3, variety A" and adds "Seeding,
				// section 3, variety B". The new child components make later calls take the branch
				// above.
				mpnCardSensor cardSensor = cardComponent.Sensors?.FirstOrDefault();
				if (cardSensor != null)
				{
					if (cardSensor.Container.Code == product.Code)
					{
						return cardSensor;
					}

					string text =
						$"Seeding, section {section.ID}, variety {cardSensor.Container.Product.Name}";
					cardSensor.Component = GetOrAddComponent(text, cardComponent, section.Width);
					mpnCardComponent cardComponent1 = GetOrAddComponent(
						$"Seeding, section {section.ID}, variety {product.Name}",
						cardComponent, section.Width);
					return GetOrAddSensor(cardComponent1, GetContainer());
				}

				// This is the first product in the section, so its sensor sits directly on the
				// section component.
				return GetOrAddSensor(cardComponent, GetContainer());
			}

			// Example: a product of type Fertilizer named Urea in section 2 gives "Fertilizer
			// Urea" with a child "Fertilizer Urea, section 2".
			mpnCardComponent cardComponent2 = GetOrAddComponent($"{product.Type} {product.Name}");
			mpnCardComponent cardComponent3 = GetOrAddComponent(
				$"{cardComponent2.Name}, section {section.ID}", cardComponent2, section.Width,
				section.LateralOffset);
			return GetOrAddSensor(cardComponent3, GetContainer());

			// Looks the name up among the machine's top-level components, or among the parent's
			// children when a parent is given, and creates it otherwise. A new component uses the
			// name for both name and code, the machine width when no width is passed, and the
			// given lateral offset.
			mpnCardComponent GetOrAddComponent(string name, mpnCardComponent parent = null,
				double? width = null, double lateralOffset = 0.0)
			{
				mpnCardComponents components = parent == null
					? machine.Components
					: parent.ChildComponents;
				mpnCardComponent existing = components?.TryGetValue(name);
				return existing ?? mpnCardComponent.GetComponent(
					parent ?? (mpnFieldOpResource)machine, name, name,
					width ?? machine.WidthInMeters, lateralOffset, 0.0, 0.0, false, "");
			}

			mpnCardContainer GetContainer()
			{
				// The container is tied to this product, using its name and code.
				return mpnCardContainer.GetContainer(machine, product, product.Name, product.Code);
			}

			mpnCardSensor GetOrAddSensor(mpnCardComponent component, mpnCardContainer container)
			{
				// Keyed per component and container: a component code "C1" with container code
				// "P7" gives "C1:P7".
				string sensorKey = component.Code + ":" + container.Code;
				mpnCardSensor sensor = component.Sensors?.TryGetValue(sensorKey);
				if (sensor != null)
				{
					return sensor;
				}

				FieldOpMachineData machineData = (FieldOpMachineData)machine.SrcObject;
				// Tillage reports depth rather than rate. When the metadata has no such attribute,
				// the product's AppUnit is used instead.
				string attributeName = machineData.Metadata.Operation == "Tillage"
					? "ApplDepth"
					: "AppliedRate";
				return mpnCardSensor.GetCardSensor(component, container, component.Name, sensorKey,
					mpnCardProduct.GetSensorClassification(product),
					machineData.Metadata.DataAttributes[attributeName]?.Unit ?? product.AppUnit);
			}
		}

		/// <summary>
		/// Covers three cases. Tillage gives one unnamed tillage product whose unit comes from the
		/// ApplDepth attribute, which must exist or the unit read fails on null. With no product in
		/// the metadata, the lookup creates a seed product per variety. Otherwise one named product
		/// is built, typed by an AppliedRate attribute when there is one and by its tank-mix flag.
		/// </summary>
		internal static ProductLookup GetProductLookup(string cropName,
			FieldOpMetadata metadata)
		{
			mpnCardProduct cardProduct;
			FieldOpMetadataAttribute attribute;

			if (metadata.Operation == "Tillage")
			{
				mpnUOM uom = mpnUOM.GetUOM(metadata.DataAttributes["ApplDepth"].Unit);

				cardProduct = new mpnCardProduct("", "");
				cardProduct.AppUnit = uom.Unit;

				cardProduct.Type = mpnProductType.Tillage;

				return new ProductLookup(cardProduct);
			}

			if (metadata.Product == null)
			{
				return new ProductLookup(cropName);
			}

			string productName = metadata.Product.ProductName.Trim();
			cardProduct = new mpnCardProduct(productName, productName);

			attribute = metadata.DataAttributes["AppliedRate"];
			if (attribute != null)
			{
				mpnUOM uom = mpnUOM.GetUOM(attribute.Unit);

				cardProduct.AppUnit = uom.Unit;
				cardProduct.Type = mpnProductType.Fertilizer;
				cardProduct.Form = GetFormFromUOM(uom);
			}

			// Mix type overrides the Fertilizer type set above. The carrier's composition factor
			// is 1.0, and each other component's factor is its rate divided by the carrier rate,
			// from raw values with no unit conversion. For example, a carrier at 20 and a
			// component at 0.5 give 0.025. With a carrier rate of 0, component factors stay unset.
			if (metadata.Product.IsTankMix)
			{
				cardProduct.Type = mpnProductType.Mix;

				FieldOpMetadataProductComponent carrier =
					metadata.Product.Components.First(c => c.IsCarrier);
				mpnCardProductMixElement carrierElement = new mpnCardProductMixElement
				{
					SolutionRate = carrier.Rate.Value,
					SolutionRateUnit = mpnUOM.GetUnit(carrier.Rate.Unit),
				};

				string componentName = carrier.Name.Trim();
				mpnCardProduct element = new mpnCardProduct(componentName, componentName);
				mpnUOM uom = mpnUOM.GetUOM(carrier.Rate.Unit);
				element.AppUnit = uom.Unit;
				element.Form = GetFormFromUOM(uom);

				carrierElement.MixElementProduct = element;
				carrierElement.MixCompositionFactor = 1.0;
				carrierElement.CarrierRateUnit = carrierElement.SolutionRateUnit;

				cardProduct.Carrier = carrierElement;
				cardProduct.MixElements.Add(carrierElement);

				foreach (var component in
					metadata.Product.Components.Where(c => !c.IsCarrier))
				{
					mpnCardProductMixElement componentElement = new mpnCardProductMixElement
					{
						SolutionRate = component.Rate.Value,
						SolutionRateUnit = mpnUOM.GetUnit(component.Rate.Unit),
					};

					element = new mpnCardProduct(component.Name, component.Name);
					uom = mpnUOM.GetUOM(component.Rate.Unit);
					element.AppUnit = uom.Unit;
					element.Form = GetFormFromUOM(uom);

					componentElement.MixElementProduct = element;

					// Every component's carrier unit is the carrier's own solution unit.
					componentElement.CarrierRateUnit = carrierElement.SolutionRateUnit;
					if (carrierElement.SolutionRate > 0)
					{
						componentElement.MixCompositionFactor = componentElement.SolutionRate /
							carrierElement.SolutionRate;
					}

					cardProduct.MixElements.Add(componentElement);
				}
			}

			return new ProductLookup(cardProduct);
		}

		/// <summary>
		/// The trimmed variety becomes both name and code. With a crop name, the product is marked
		/// as Seed with Other form as hints; without one, type and form keep their defaults.
		/// </summary>
		public static mpnCardProduct GetProduct(string cropName, string variety)
		{
			variety = variety.Trim();
			mpnCardProduct cardProduct = new mpnCardProduct(variety, variety);
			if (mpnStringEx.IsNotNullOrEmpty(cropName))
			{
				// Add crop name and form and type as hints to infer later
				cardProduct.CropName = cropName;
				cardProduct.Form = mpnProductForm.Other;
				cardProduct.Type = mpnProductType.Seed;
			}

			return cardProduct;
		}

		/// <summary>
		/// Chooses the form from the unit's domain: Density gives Liquids, Mass gives Dry, and any
		/// other domain gives DontCare.
		/// </summary>
		private static mpnProductForm GetFormFromUOM(mpnUOM uom)
		{
			if (uom.Domain == mpnDomains.Density)
			{
				return mpnProductForm.Liquids;
			}

			if (uom.Domain == mpnDomains.Mass)
			{
				return mpnProductForm.Dry;
			}

			return mpnProductForm.DontCare;
		}
	}

	/// <summary>
	/// Either returns one fixed product for every variety, or builds and caches a seed product per
	/// variety. The constructor used decides which mode applies.
	/// </summary>
	public class ProductLookup
	{
		private readonly mpnCardProduct singleProduct;
		private readonly Dictionary<string, mpnCardProduct> lookup;
		private readonly string cropName;

		public ProductLookup(mpnCardProduct singleProduct)
		{
			this.singleProduct = singleProduct;
		}

		public ProductLookup(string cropName)
		{
			this.cropName = cropName;
			lookup = new Dictionary<string, mpnCardProduct>();
		}

		/// <summary>
		/// When there is no single product, each variety string is created once through GetProduct
		/// and then served from the cache. The key is the untrimmed string, so " A" and "A" get
		/// separate products with the same name.
		/// </summary>
		public mpnCardProduct this[string variety]
		{
			get
			{
				return singleProduct ??
					lookup.TryGetValue(variety) ??
					(lookup[variety] = FieldOpResourceFactory.GetProduct(cropName, variety));
			}
		}
	}
}
