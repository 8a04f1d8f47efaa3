/*
 * Builds the card-manager resource model from parsed Raven data. It creates the products, a fixed
 * harvester layout, and an application machine whose components, sections, containers and rate
 * sensors follow each implement segment of a region. GetCardProducts and GetCardProduct build the
 * product set first, keyed by source ID plus implement key. GetApplicationMachine then finds
 * products by that same key to attach containers and sensors, so both paths must build keys
 * through GetProductKey. Column keys decide which sensors are made and what form a product takes.
 * Each sensor value records the tab indexes of its rate, target and product columns, so values can
 * later be read by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Raven
{
	public class ResourceFactory
	{
		/// <summary>
		/// Default machine name used by GetHarvester when no name is given; the two paths below are
		/// the reference codes of its separator component and its grain tank container.
		/// </summary>
		internal const string CombineRef = "Combine";
		internal const string SeparatorRef = "/Separator";
		internal const string GrainTankRef = "/GrainTank";

		/// <summary>
		/// Product column keys: ProductDDI is checked first and AlternateProductDDI only when it is
		/// absent, both here and in Section.ProductIDs.
		/// </summary>
		internal const string ProductDDI = "R22";
		internal const string AlternateProductDDI = "R12";
		internal const string StatusDDI = "R13";
		internal const string AlterateStatusDDI = "D141";

		/// <summary>
		/// Returns a machine with one separator component set to manual width and engaged modes and
		/// a grain tank holding a placeholder bulk product. It also has a grain-flow sensor tied to
		/// the tank and a moisture sensor with no container, each carrying a single Actual value.
		/// </summary>
		internal static mpnCardMachine GetHarvester(string name)
		{
			var machine = mpnCardMachine.GetMachine(name.IsNotNullOrEmpty() ? name : CombineRef);
			var separator = mpnCardComponent.GetComponent(machine, "Separator", SeparatorRef);
			separator.WidthMode = separator.EngagedMode = FieldOps.Enumerations.mpnSourceModes.OnManual;
			var grainProduct = new mpnCardProducts().GetCardProduct(string.Empty, "Unknown Crop", mpnProductType.Bulk, mpnProductForm.Volumetric, mpnUOM.GetUOM(mpnUnits.KilogramsPerHectare, mpnUnits.MassPerVolume).Unit, 1);
			var grainTank = mpnCardContainer.GetContainer(machine, grainProduct, GrainTankRef, GrainTankRef);
			mpnCardSensor.GetCardSensor(separator, grainTank, "GrainFlow", "GrainFlow", "GrainFlow", mpnUOM.GetUOM(mpnUnits.KilogramsPerHectare, mpnUnits.MassPerVolume).Unit)
				.AddSensorValue("GrainFlow", mpnSensorType.Actual);
			mpnCardSensor.GetCardSensor(separator, null, "GrainMoisture", "GrainMoisture", "GrainMoisture", mpnUnits.Percent)
				.AddSensorValue("GrainMoisture", mpnSensorType.Actual);
			return machine;
		}

		/// <summary>
		/// Adds up the section widths in the segments' own units; a segment with no sections yields
		/// 0.
		/// </summary>
		internal static double GetMachineWidth(ImplementSegment implementSegment)
		{
			double areaWidth = 0.0;
			foreach (var aSection in implementSegment.Sections)
			{
				areaWidth = areaWidth + aSection.Width;
			}
			return areaWidth;
		}

		/// <summary>
		/// Builds one machine named "Machine" for the whole region. For each implement segment it
		/// drops products that are only ingredients of a mix and creates one container per
		/// remaining product. It then groups products into master components, adds segment-level
		/// rate sensors, and adds one child component per section with container-bound sensors. The
		/// width and inline offset of each master component are set from its sections once they are
		/// built.
		/// </summary>
		internal static mpnCardMachine GetApplicationMachine(AvpFile file, AvpRegion region, mpnCardProducts products)
		{
			string rootName = "Machine";
			var machine = mpnCardMachine.GetMachine(rootName);
			foreach (var implementSegment in region.ImplementSegments)
			{
				Dictionary<string, List<mpnCardProduct>> masterComponentProducts = new Dictionary<string, List<mpnCardProduct>>();

				mpnCardProducts relevantProducts = implementSegment.Products;
				List<mpnCardProduct> compositeProducts = new List<mpnCardProduct>();


				// Products that appear as mix elements are removed, so the tank mix gets a
				// container and a component but its ingredients do not.
				foreach (var cp in relevantProducts.Where(p => p.MixElements.Any()))
				{
					compositeProducts.AddRange(cp.MixElements.Select(m=> m.MixElementProduct));
				}

				compositeProducts.ForEach(m => relevantProducts.Remove(m));

				foreach (var cardProduct in relevantProducts)
				{
					var containerName = cardProduct.Name + " Container";
					mpnCardContainer.GetContainer(machine, cardProduct, containerName, containerName);
					// Grouping rule: every seeding product shares one "Seeding" component, and any
					// other product gets its own, e.g. a Fertilizer named Urea goes to
					// "Fertilizer_Urea".
					string masterComponentName = string.Empty;
					if (cardProduct.Type == mpnProductType.Seeding)
					{
						masterComponentName = "Seeding";
					}
					else
					{
						masterComponentName = cardProduct.Type.ToString() + "_" + cardProduct.Name;
					}

					if (!masterComponentProducts.ContainsKey(masterComponentName))
					{
						masterComponentProducts.Add(masterComponentName, new List<mpnCardProduct>());
					}
					masterComponentProducts[masterComponentName].Add(cardProduct);
				}

				foreach (var masterComponentName in masterComponentProducts.Keys)
				{
					var component = mpnCardComponent.GetComponent(machine, masterComponentName, masterComponentName);

					// When the group's first product also appears in another segment of the
					// region, a child component suffixed with the segment key is used instead.
					// This keeps segments that share a product on separate components; otherwise
					// the shared component is tied directly to this segment.
					if (region.ImplementSegments.Count(i => i.Products.Any(p => p.Name == masterComponentProducts[masterComponentName].First().Name)) > 1)
					{
						var newName = component.Name + "-" + implementSegment.Key;
						component = mpnCardComponent.GetComponent(component, newName, newName, component.Width, component.LateralOffset, component.VerticalOffset, component.InlineOffset, srcObject: implementSegment);
					}
					else
					{
						component.SrcObject = implementSegment;
					}

					mpnCardSensor implementRateSensor = null;

					// Tab index of the column holding the product ID, passed into every sensor
					// value so readers can tell which product a rate belongs to; stays null if
					// neither product column exists.
					int? productIndex = null;
					if (implementSegment.Columns.Contains(ProductDDI))
					{
						productIndex = implementSegment.Columns[ProductDDI].TabIndex;
					}
					else if (implementSegment.Columns.Contains(AlternateProductDDI))
					{
						productIndex = implementSegment.Columns[AlternateProductDDI].TabIndex;
					}

					// Segment-level sensors have no container. Each recognised rate column
					// overwrites implementRateSensor, so with several rate columns only the last
					// one becomes the parent for section sensors. Each rate column is paired with
					// its target column (D11, D1, D6, R10) when that column is present. The
					// multiplier, e.g. 0.001 for D12 or 0.01 for D2, is written to the products'
					// AppUnitFactor in GetSensor.
					foreach (var column in implementSegment.Columns)
					{
						if (column.Key == "D12")
						{
							int? targetIndex = implementSegment.Columns.FirstOrDefault(c => c.Key == "D11")?.TabIndex;
							implementRateSensor = GetSensor(implementSegment, component, null, productIndex, mpnUOM.GetUOM(mpnUnits.KilogramsPerSecond, mpnUnits.Mass).Unit, column, 0.001, targetIndex);
						}
						else if (column.Key == "D2")
						{
							int? targetIndex = implementSegment.Columns.FirstOrDefault(c => c.Key == "D1")?.TabIndex;
							implementRateSensor = GetSensor(implementSegment, component, null, productIndex, mpnUOM.GetUOM(mpnUnits.LitersPerSecond, mpnUnits.Mass).Unit, column, 0.01, targetIndex);
						}
						else if (column.Key == "D7")
						{
							int? targetIndex = implementSegment.Columns.FirstOrDefault(c => c.Key == "D6")?.TabIndex;
							implementRateSensor = GetSensor(implementSegment, component, null, productIndex, mpnUOM.GetUOM(mpnUnits.CubicMetersPerSecond, mpnUnits.Mass).Unit, column, 1.0, targetIndex);
						}
						else if (column.Key == "R11")
						{
							int? targetIndex = implementSegment.Columns.FirstOrDefault(c => c.Key == "R10")?.TabIndex;
							// At segment level the seeding choice rests on the component name,
							// while the section loop below tests the product type instead.
							if (component.Name.ToLower().Contains("seeding"))
							{
								implementRateSensor = GetSensor(implementSegment, component, null, productIndex, mpnUOM.GetUOM(mpnUnits.KilogramsPerSecond, mpnUnits.Hectares).Unit, column, 1.0, targetIndex);
							}
							else
							{
								implementRateSensor = GetSensor(implementSegment, component, null, productIndex, mpnUOM.GetUOM(mpnUnits.Unitless, mpnUnits.Hectares).Unit, column, 1.0, targetIndex);
							}
						}
					}

					double sectionOffset = 0;
					double machineWidth = 0;
					foreach (var section in implementSegment.Sections)
					{
						var sectionName = component.Name + "_" + implementSegment.Key + "_" + section.Key;
						// Each section becomes a child component named master_segment_section,
						// placed at the section's left and inline offsets with zero vertical
						// offset.
						var sectionComponent = mpnCardComponent.GetComponent(component, sectionName, sectionName, section.Width, section.LeftOffset, 0, section.InlineOffset, srcObject: section);


						int? productOffset = null; ;
						if (section.Columns.Contains(ProductDDI))
						{
							productOffset = section.Columns[ProductDDI].TabIndex;
						}
						else if (section.Columns.Contains(AlternateProductDDI))
						{
							productOffset = section.Columns[AlternateProductDDI].TabIndex;
						}

						foreach (var productID in section.ProductIDs)
						{
							// Products are found by the same "<ID>-<implement key>" code used when
							// they were created; only products that got a container above produce
							// section sensors.
							var product = GetProductByIDAndImplement(products, productID, implementSegment.Implement);
							var container = machine.Containers.FirstOrDefault(c => c.Product == product);

							if (container != null)
							{
								// The section copy of the segment-level sensor takes its name,
								// code, classification and unit and receives the segment sensor as
								// an argument; its source object records only the product column.
								if (null != implementRateSensor)
								{
									var rateSensor = mpnCardSensor.GetCardSensor(sectionComponent, container, ((mpnFieldOpResource)implementRateSensor).Name, ((mpnFieldOpResource)implementRateSensor).Code, implementRateSensor.Classification, implementRateSensor.Unit, implementRateSensor);
									if (productOffset.HasValue)
									{
										((mpnFieldOpResource)rateSensor).SrcObject = new RavenAppliedSensorData() { ProductColumnIndex = productOffset };
									}
								}

								foreach (var column in section.Columns)
								{
									if (column.Key == "D12")
									{
										int? targetIndex = section.Columns.FirstOrDefault(c => c.Key == "D11")?.TabIndex;
										GetSensor(implementSegment, sectionComponent, container, productOffset, mpnUOM.GetUOM(mpnUnits.KilogramsPerSecond, mpnUnits.Mass).Unit, column, 0.001, targetIndex);
									}
									else if (column.Key == "D2")
									{
										int? targetIndex = section.Columns.FirstOrDefault(c => c.Key == "D1")?.TabIndex;
										GetSensor(implementSegment, sectionComponent, container, productOffset, mpnUOM.GetUOM(mpnUnits.LitersPerSecond, mpnUnits.Mass).Unit, column, 0.01, targetIndex);
									}
									else if (column.Key == "D7")
									{
										int? targetIndex = section.Columns.FirstOrDefault(c => c.Key == "D6")?.TabIndex;
										GetSensor(implementSegment, sectionComponent, container, productOffset, mpnUOM.GetUOM(mpnUnits.CubicMetersPerSecond, mpnUnits.Mass).Unit, column, 1.0, targetIndex);
									}
									else if (column.Key == "R11")
									{
										int? targetIndex = section.Columns.FirstOrDefault(c => c.Key == "R10")?.TabIndex;
										if (product.Type == mpnProductType.Seeding)
										{
											GetSensor(implementSegment, sectionComponent, container, productOffset, mpnUOM.GetUOM(mpnUnits.KilogramsPerSecond, mpnUnits.Hectares).Unit, column, 1.0, targetIndex);
										}
										else
										{
											GetSensor(implementSegment, sectionComponent, container, productOffset, mpnUOM.GetUOM(mpnUnits.Unitless, mpnUnits.Hectares).Unit, column, 1.0, targetIndex);
										}
									}
								}
							}
						}

						// Width is the sum of section widths, and the offset is the largest
						// positive inline offset, negated. Sections 3, 3 and 3 wide at inline
						// offsets 0.5, 1.2 and 0.8 give a component 9 wide at -1.2. Because
						// sectionOffset starts at 0, all-negative offsets leave it at 0.
						machineWidth += section.Width;
						if (section.InlineOffset > sectionOffset)
						{
							sectionOffset = section.InlineOffset;
						}
					}

					// The machine width is the widest component seen in any segment, not a sum
					// over segments.
					machine.WidthInMeters = Math.Max(machine.WidthInMeters, machineWidth);
					component.InlineOffset = -sectionOffset;
					component.Width = machineWidth;
				}
			}

			// Remove containers from compound sensors.
			foreach (var sensor in machine.AllSensors)
			{
				if (sensor.SlaveSensors != null && sensor.SlaveSensors.Count > 0)
				{
					sensor.Container = null;
				}
			}
			return machine;
		}

		/// <summary>
		/// Creates one sensor named "&lt;column key&gt;_&lt;product name&gt;" on the component,
		/// e.g. "D2_" when there is no container. It gets an Actual value read from the rate column
		/// and, when a target column exists, a Request value named TargetRate. Side effects: it
		/// sets AppUnitFactor on the classified products and fills in an Unknown container product
		/// form from the column.
		/// </summary>
		private static mpnCardSensor GetSensor(ImplementSegment implementSegment, mpnCardComponent component, mpnCardContainer container, int? productTabIndex, mpnUnits defaultUnit, Column column, double ddiValueMultiplier = 1.0, int? targetIndex = null)
		{
			string sensorClassification = "UnknownRate";
			// With a container, only its product is classified. Without one, every product of the
			// segment is classified and the last product's classification wins; it stays
			// "UnknownRate" if there are none.
			IEnumerable<mpnCardProduct> classifiedProducts = container?.Product != null ? new[] { container.Product } : (IEnumerable<mpnCardProduct>)implementSegment.Products;
			foreach (mpnCardProduct cardProduct in classifiedProducts)
			{
				cardProduct.AppUnitFactor = ddiValueMultiplier;
				sensorClassification = mpnCardProduct.GetSensorClassification(cardProduct);
			}

			var productName = string.Empty;
			if (container != null && container.Product != null)
			{
				if (container.Product?.Form == mpnProductForm.Unknown)
				{
					container.Product.Form = GetProductFormFromDDI(column);
				}

				productName = container.Product.Name;
			}

			var sensorName = column.Key + "_" + productName;
			var sensor = mpnCardSensor.GetCardSensor(component, container, sensorName, sensorName, sensorClassification, defaultUnit);

			var sensorValue = new RavenAppliedSensorData() {ProductColumnIndex = productTabIndex, RateColumnIndex = column.TabIndex};
			sensor.AddSensorValue(column.Key, mpnSensorType.Actual, sensorValue);

			if (targetIndex.HasValue)
			{
				// request
				sensorValue = new RavenAppliedSensorData() {ProductColumnIndex = productTabIndex, RateColumnIndex = targetIndex};
				sensor.AddSensorValue("TargetRate", mpnSensorType.Request, sensorValue);
			}

			return sensor;
		}

		/// <summary>
		/// Collects each distinct product of the region's segments in segment order, relying on the
		/// collection's Contains to drop repeats.
		/// </summary>
		internal static mpnCardProducts GetCardProducts(AvpRegion region)
		{
			var cardProducts = new mpnCardProducts();
			foreach (var implementSegment in region.ImplementSegments)
			{
				foreach (var product in implementSegment.Products)
				{
					if (!cardProducts.Contains(product))
					{
						cardProducts.Add(product);
					}
				}
			}
			return cardProducts;
		}

		/// <summary>
		/// Returns the product already registered under the key, unchanged, or else creates,
		/// registers and returns a new one, so the first caller for a key decides its name, form
		/// and type. Key example: ID "17" on implement "A" gives "17-A"; with an empty ID the first
		/// ingredient's ID is used.
		/// </summary>
		internal static mpnCardProduct GetCardProduct(mpnCardProducts cardProducts, RavenProduct ravenProduct, bool useIngredientName, Implement implement, Sections sections)
		{
			string productKey = GetProductKey(ravenProduct.ID.IsNotNullOrEmpty() ? ravenProduct.ID : ravenProduct.Ingredients.FirstOrDefault()?.ID, implement);
			string productName = ravenProduct.Name;
			// The ingredient name wins when the product has no name or useIngredientName is set,
			// but only if an ingredient exists.
			if ((productName.IsNullOrEmpty() || useIngredientName) && ravenProduct.Ingredients.Count > 0)
			{
				productName = ravenProduct.Ingredients.First().Name;
			}

			mpnCardProduct cardProduct = cardProducts.FindByCode(productKey);
			if (cardProduct == null)
			{
				cardProduct = new mpnCardProduct(productName, productKey);
				cardProduct.Form = GetProductForm(ravenProduct);
				// A tank mix always comes back Unknown from GetProductForm, so its form comes from
				// the first section's columns: Liquid with a D2 column, Volumetric with D7.
				if (cardProduct.Form == mpnProductForm.Unknown)
				{
					cardProduct.Form = GetProductFormsFromDDIs(sections.First().Columns);
				}

				cardProduct.Type = GetProductType(ravenProduct);
				if (ravenProduct.Ingredients.Count > 0)
				{
					if (cardProduct.Type == mpnProductType.Bulk || cardProduct.Type == mpnProductType.Seeding)
					{
						cardProduct.CropName = ravenProduct.Ingredients.First().Type;
					}
				}

				cardProduct.AppUnitFactor = 1.0;
				cardProduct.SrcObject = ravenProduct;
				if (cardProduct.Type == mpnProductType.TankMix)
				{
					// The tank-mix rate unit is liters per hectare for volumetric or liquid forms
					// and kilograms per hectare otherwise.
					cardProduct.AppUnit = mpnUOMConverter.CreateCompositeUnit((cardProduct.Form == mpnProductForm.Volumetric || cardProduct.Form == mpnProductForm.Liquid) ? mpnUnits.Liters : mpnUnits.Kilograms, mpnUnits.Hectares);
					if (cardProduct.Form == mpnProductForm.Liquid)
					{
						// When no ingredient exceeds 0.9, water fills the remaining ratio and is
						// added to the source product's own ingredient list: ratios 0.3 and 0.2
						// add water at 0.5. Because 0.5 is not above 0.9, that mix still gets no
						// carrier.
						if (!ravenProduct.Ingredients.Any(i=>i.MixRatio > 0.9))
						{
							var water = RavenIngredient.Water(1 - ravenProduct.Ingredients.Sum(i => i.MixRatio));
							ravenProduct.Ingredients.Add(water);
						}
					}
					foreach (RavenIngredient ingredient in ravenProduct.Ingredients)
					{
						var mixElement = new mpnCardProductMixElement();
						mixElement.MixElementProduct = GetCardProductForMixIngredient(ingredient, cardProducts, implement);
						mixElement.SrcObject = ingredient;

						// Any ingredient above 0.9 becomes the carrier; if several qualify, the
						// last one in the list is kept.
						if (ingredient.MixRatio > 0.9)
						{
							cardProduct.Carrier = mixElement;
						}

						mixElement.CarrierRateUnit = cardProduct.AppUnit;
						mixElement.SolutionRateUnit = cardProduct.AppUnit;
						mixElement.SolutionRate = ingredient.MixRatio;
						mixElement.MixCompositionFactor = ingredient.MixRatio;

						cardProduct.MixElements.Add(mixElement);
					}
				}

				cardProducts.Add(cardProduct);
			}
			return cardProduct;
		}


		/// <summary>
		/// Ingredient products share the key scheme and collection of whole products, so an
		/// ingredient already registered is reused; new ones are always Liquid.
		/// </summary>
		internal static mpnCardProduct GetCardProductForMixIngredient(RavenIngredient ingredient, mpnCardProducts cardProducts, Implement implement)
		{
			string productKey = GetProductKey(ingredient.ID, implement);
			mpnCardProduct cardProduct = cardProducts.FindByCode(productKey);
			if (cardProduct == null)
			{
				cardProduct = new mpnCardProduct(ingredient.Name, productKey);
				cardProduct.Form = mpnProductForm.Liquid;
				cardProduct.Type = GetProductType(ingredient);
				cardProducts.Add(cardProduct);
			}
			return cardProduct;
		}

		internal static mpnCardProduct GetProductByIDAndImplement(mpnCardProducts products, string productID, Implement implement)
		{
			string lookup = GetProductKey(productID, implement);
			return products.FindByCode(lookup);
		}

		/// <summary>
		/// String concatenation treats a null ID as empty, giving "-&lt;implement key&gt;".
		/// </summary>
		private static string GetProductKey(string productID, Implement implement)
		{
			return productID + "-" + implement.Key;
		}

		/// <summary>
		/// One ingredient with a ratio strictly between 0 and 1 makes a tank mix, while a ratio of
		/// 0, 1 or above defers to the ingredient's type. Two or more ingredients always make a
		/// tank mix, and none gives Unknown.
		/// </summary>
		internal static mpnProductType GetProductType(RavenProduct ravenProduct)
		{
		    if (ravenProduct.Ingredients.Count == 1)
			{
				RavenIngredient ingredient = ravenProduct.Ingredients.First();
				if (ingredient.MixRatio < 1 && ingredient.MixRatio > 0)
				{
					return mpnProductType.TankMix;
				}
				else
				{
					return GetProductType(ingredient);
				}
			}
			else if (ravenProduct.Ingredients.Count > 1)
			{
				return mpnProductType.TankMix;
			}
			else
			{
				return mpnProductType.Unknown;
			}
		}

		/// <summary>
		/// Matching ignores case. "soy" and "beans" are substring tests, so "Soybeans" or "Black
		/// Beans" map to Seeding, while the other names must match exactly.
		/// </summary>
		internal static mpnProductType GetProductType(RavenIngredient ingredient)
		{
			var iType = ingredient.Type.ToLower();
			if (iType == "fertilizer")
			{
				return mpnProductType.Fertilizer;
			}
			else if (iType == "corn" || iType == "wheat" || iType.Contains("soy") || iType.Contains("beans"))
			{
				return mpnProductType.Seeding;
			}
			else if (iType == "insecticide" || iType == "fungicide" || iType == "herbicide")
			{
				return mpnProductType.Chemical;
			}   
			else
			{
				// Absolute fallback.
				return mpnProductType.Unknown;
			}
        }

		/// <summary>
		/// Only bulk and seeding products get a form here; callers fall back to column keys for the
		/// rest.
		/// </summary>
		internal static mpnProductForm GetProductForm(RavenProduct ravenProduct)
		{
			mpnProductType type = GetProductType(ravenProduct);
			if (type == mpnProductType.Bulk || type == mpnProductType.Seeding)
			{
				return mpnProductForm.Mass;
			}
			else
			{
				return mpnProductForm.Unknown;
			}
		}

		/// <summary>
		/// A D2 column returns Liquid at once wherever it appears, and D7 gives Volumetric only if
		/// no D2 is found. Unlike GetProductFormFromDDI, D12 is not mapped here, so a list with
		/// only D12 stays Unknown.
		/// </summary>
		internal static mpnProductForm GetProductFormsFromDDIs(Columns columns)
		{
			mpnProductForm productForm = mpnProductForm.Unknown;
			foreach (var column in columns)
			{
				if (column.Key == "D2")
				{
					return mpnProductForm.Liquid;
				}
				if (column.Key == "D7")
				{
					productForm = mpnProductForm.Volumetric;
				}
			}
			return productForm;
		}

		/// <summary>
		/// Maps a single column key to a form; GetSensor uses it only while the container product's
		/// form is still Unknown.
		/// </summary>
		internal static mpnProductForm GetProductFormFromDDI(Column column)
		{
			if (column.Key == "D2")
			{
				return mpnProductForm.Liquid;
			}
			if (column.Key == "D7")
			{
				return mpnProductForm.Volumetric;
			}
			if (column.Key == "D12")
			{
				return mpnProductForm.Mass;
			}
			return mpnProductForm.Unknown;
		}
	}
}
