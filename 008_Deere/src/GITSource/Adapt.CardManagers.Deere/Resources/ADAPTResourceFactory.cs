/*
 * Turns ADAPT logged operation data into card machine resources. LoadMachineData first builds an
 * implement's sections depth by depth from the operation's device element uses, giving each
 * section a width in meters, left, center and right edges, a parent section and the working data
 * it keeps. GetMachine then calls GetHarvester or GetApplicationMachine, which walk those sections
 * from the top depth down to the operation's MaxDepth and build one component per section under
 * its parent's component through GetComponent. AddSensors attaches sensors for each section's data
 * and routes rate data into product containers, whose card products GetCardProduct finds by
 * reference id or builds and adds to the shared product list. Sections must be loaded before a
 * machine is built, and a parent's component and sensors must exist before its children's, which
 * the increasing depth order gives.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.LandeFen.CardManager
{
	public class ADAPTResourceFactory
	{
		/// <summary>The unit of the implements' and sections' widths and offsets: meters, as the card files read them (times 100 to centimeters).</summary>
		internal static mpnUnits OffsetUnit = mpnUnits.Meter;

		/// <summary>The implement an operation was logged with.</summary>
		public virtual ADAPTImplement GetADAPTImplement(ApplicationDataModel model, ADAPTCardFile cardFile, LoggedData loggedData, OperationData operation)
		{
			// Passes the catalog, the operation and the card file's implement name to the
			// ADAPTImplement constructor; the logged data argument is not read.
			return new ADAPTImplement(model.Catalog, operation, cardFile.ImplementName);
		}

		/// <summary>The harvester or the application machine of the operation.</summary>
		public virtual mpnCardMachine GetMachine(
			ApplicationDataModel model,
			string regionKey,
			ADAPTImplement implementData,
			mpnCardMachine existingMachine,
			mpnCardProducts cardProducts,
			OperationData operation,
			string operatorName,
			bool isHarvest)
		{
			// Both branches receive the same arguments; isHarvest only chooses between the
			// separator layout of GetHarvester and the product-named layout of
			// GetApplicationMachine.
			return isHarvest
				? GetHarvester(model, regionKey, implementData, existingMachine, cardProducts, operation, operatorName)
				: GetApplicationMachine(model, regionKey, implementData, existingMachine, cardProducts, operation, operatorName);
		}

		/// <summary>The name of the task the logged data did.</summary>
		public virtual string GetTaskName(LoggedData loggedData, OperationTypeEnum operationType)
		{
			// The task name is the enum member's name, so the logged data is not read; for a value
			// with no named member Enum.GetName returns null.
			return Enum.GetName(typeof(OperationTypeEnum), operationType);
		}

		/// <summary>The implement's sections at a depth, in their order.</summary>
		protected virtual IEnumerable<ADAPTSection> GetSectionsAtDepth(ADAPTImplement adaptMachine, int depth)
		{
			// Sorting by Order gives the components at one depth in a stable sequence; deeper
			// sections are left for later passes of the callers' depth loops.
			return adaptMachine.Sections.Where(s => s.Depth == depth).OrderBy(s => s.Order);
		}

		/// <summary>The component above several sections at the top of the implement: as wide as the implement, with no sensors.</summary>
		public virtual mpnCardComponent GetMasterComponent(mpnCardMachine machine, ADAPTImplement implementData, string name)
		{
			// The component gets the code "top", which GetComponent looks for when it places a
			// depth 0 section that has no parent, so the top-level sections hang under this
			// component.
			mpnCardComponent component = mpnCardComponent.GetComponent((mpnFieldOpResource)machine, name, "top");
			component.Width = implementData.Width;
			component.InlineOffset = implementData.InlineOffset;
			// Its width is fixed from the implement instead of coming from recorded data.
			component.WidthMode = mpnSourceModes.Specified;
			component.EngagedMode = mpnSourceModes.HarvestStatus;
			return component;
		}

		/// <summary>
		/// Loads ADAPT application and associated components for a single machine represented by a specific ADAPT machine data object (ADAPTMachineData).
		/// </summary>
		public virtual mpnCardMachine GetApplicationMachine(
			ApplicationDataModel model,
			string regionKey,
			ADAPTImplement adaptMachine,
			mpnCardMachine existingMachine,
			mpnCardProducts cardProducts,
			OperationData operation = null,
			string operatorName = null)
		{
			// An existing machine is extended rather than replaced, so a later operation adds its
			// components and sensors to it; only a new machine gets its name, source object, key
			// and identifiers.
			mpnCardMachine machine = existingMachine;
			if (machine == null)
			{
				machine = mpnCardMachine.GetMachine(adaptMachine.Name, null);
				machine.SrcObject = adaptMachine;
				machine.SrcKey = adaptMachine.SrcMachineKey;
				machine.IdentifierData = GetIdentifierData(adaptMachine, model);
			}

			mpnCardComponent masterComponent = null;
			string defaultComponentName = string.Empty;
			// Products come from the operation's product ids or from catalog context items; a null
			// result and an empty one both lead to the "Unknown" name below.
			var products = GetAdaptProducts(model.Catalog, operation);
			if (products != null && products.Count() > 0)
			{
				// Only the first product names the components: a Fertilizer product described as
				// "UAN" gives "Fertilizer_UAN", while any seed product gives "Seeding".
				var primaryProduct = products.First();
				var productType = GetProductType(primaryProduct);
				if (productType == mpnProductType.Seed)
				{
					defaultComponentName = "Seeding";
				}
				else
				{
					defaultComponentName = productType.ToString() + "_" + primaryProduct.Description;
				}
			}
			else
			{
				defaultComponentName = "Unknown";
			}

			// The rate codes decide which working data AddSensors splits into product containers
			// and which ancestor sensors a product-index section copies.
			List<string> rateSensors = GetRateSensorCodes();

			var startDepth = 0;
			// With more than one depth 0 section there is no single top section, so a master
			// component is made and the loop starts at -1; depth 0 sections are then named with
			// their depth and order, because depth is now above startDepth.
			if (adaptMachine.Sections.Count(s => s.Depth == 0) > 1)
			{
				startDepth = -1;
				masterComponent = GetMasterComponent(machine, adaptMachine, defaultComponentName);
			}
			// operation must not be null here, despite its default value, because MaxDepth is read
			// from it.
			for (var depth = startDepth; depth <= operation.MaxDepth; depth++)
			{
				foreach (ADAPTSection section in GetSectionsAtDepth(adaptMachine, depth))
				{
					var componentName = defaultComponentName;
					if (depth > startDepth)
					{
						// Below the starting depth a name carries the section's depth and order,
						// e.g. "Seeding:1:3" for depth 1 and order 3, which keeps sibling
						// components apart.
						componentName = $"{defaultComponentName}:{section.Depth}:{section.Order}";
					}
					var component = GetComponent(machine, componentName, section, masterComponent, adaptMachine, depth, products, cardProducts, model, rateSensors);
					// At the starting depth the section's component becomes the master;
					// GetComponent gives the implement width to components built while
					// masterComponent is still null and the section width to later ones.
					if (depth == startDepth)
					{
						masterComponent = component;
					}
				}
			}

			// IsNotNullOrEmpty is an extension method, so the call also works on a null
			// operatorName.
			if (operatorName.IsNotNullOrEmpty())
			{
				machine.Operator = mpnCardOperator.CreateOperator(operatorName, machine);
			}

			var multiVarietySensorsToRemove = new HashSet<mpnCardSensor>();
			foreach (var masterSensor in machine.AllSensors)
			{
				// Any sensor with slave sensors is detached from its product container; only
				// sensors without slaves keep theirs.
				if (masterSensor.SlaveSensors != null && masterSensor.SlaveSensors.Count > 0)
				{
					masterSensor.Container = null;
				}
				// Check if sensor is a multi variety sensor
				if (masterSensor.Component.SrcObject is ADAPTSection deereADAPTSection
					&& deereADAPTSection.ProductIndexWorkingData != null
					&& masterSensor.Container != null)
				{
					// The best value's source working data identifies the rate meter; for a
					// product-index section this is the ancestor meter that AddSensors copied, so
					// matching ancestor sensors hold the same reading twice.
					var rateMeter = masterSensor.SensorValues.GetBestValue().SrcSensor as WorkingData;

					// check which parent component has product mix (parents should already have sensors)
					for (var parent = masterSensor.Parent.Parent as mpnCardComponent; parent != null; parent = parent.Parent as mpnCardComponent)
					{
						// get which parent master sensor has mastersensor value container that has the current working data (rate meter)
						if (parent.Sensors != null)
						{
							// Matches go into a set so that an ancestor sensor reached from
							// several child sensors is removed once; removal is deferred until the
							// loop over AllSensors has finished.
							parent.Sensors.Where(s => s.SensorValues != null && s.SensorValues.GetBestValue().SrcSensor == rateMeter).ToList().ForEach(d => multiVarietySensorsToRemove.Add(d));
						}
					}
				}
			}
			multiVarietySensorsToRemove.ToList().ForEach(r =>
			{
				// Each sensor is removed by its key from the component it belongs to.
				r.Component.Sensors.Remove(r.Key);
			});
			return machine;
		}

		/// <summary>
		/// Builds or extends a harvest machine as GetApplicationMachine does, but every component
		/// is named "Separator", the top level is depth 0, and only sections with their own or
		/// derived data get components.
		/// </summary>
		public virtual mpnCardMachine GetHarvester(
			ApplicationDataModel model,
			string regionKey,
			ADAPTImplement adaptMachine,
			mpnCardMachine existingMachine,
			mpnCardProducts cardProducts,
			OperationData operation = null,
			string operatorName = null)
		{
			mpnCardMachine machine = existingMachine;
			if (machine == null)
			{
				machine = mpnCardMachine.GetMachine(adaptMachine.Name, null);
				machine.SrcObject = adaptMachine;
				// Unlike the application path, a new harvester gets no identifier data.
				machine.SrcKey = adaptMachine.SrcMachineKey;
			}

			mpnCardComponent masterComponent = null;
			List<string> rateSensors = GetRateSensorCodes();
			var products = GetAdaptProducts(model.Catalog, operation);
			// Without catalog products, a single crop variety described "Unknown Crop" is used, so
			// flow data still gets a card product and a container.
			if (products == null || !products.Any())
			{
				products = new List<Product>() { new CropVarietyProduct { Description = "Unknown Crop" } };
			}
			for (int depth = 0; depth <= operation.MaxDepth; depth++)
			{
				// Sections with neither FCD nor derived data are skipped; if no depth 0 section
				// has data, masterComponent stays null and the children take the implement width.
				foreach (ADAPTSection section in GetSectionsAtDepth(adaptMachine, depth).Where(s => s.FCDData.Any() || s.DerivedData.Any()))
				{
					var componentName = "Separator";
					if (depth > 0)
					{
						// Deeper names like "Separator:2" carry only the section order, not the
						// depth.
						componentName = $"{componentName}:{section.Order}";
					}
					// The trailing true selects harvest handling: width mode from harvest status,
					// crop-named card products and no product-index copying.
					var component = GetComponent(machine, componentName, section, masterComponent, adaptMachine, depth, products, cardProducts, model, rateSensors, true);
					if (depth == 0)
					{
						masterComponent = component;
					}
				}
			}

			if (operatorName.IsNotNullOrEmpty())
			{
				machine.Operator = mpnCardOperator.CreateOperator(operatorName, machine);
			}
			// Harvest machines only clear the containers of sensors with slaves; there is no
			// multi-variety sensor removal here.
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
		/// Must run before the machine builders, which read Sections, Width, the section edges and
		/// each section's FCDData, NonFCDData, ParentSection and ChildSections.
		/// </summary>
		internal static void LoadMachineData(ADAPTImplement machineData, OperationData operation, Catalog catalog)
		{
			// Reference widths and offsets are loaded first, before Width and CenterOffset are
			// read below.
			machineData.LoadReferenceWidthsAndOffsets(catalog);

			// Sections is replaced, so a second call rebuilds the list rather than appending to
			// it.
			machineData.Sections = new List<ADAPTSection>();
			for (var depth = 0; depth <= operation.MaxDepth; depth++)
			{
				// Each depth is laid out on its own: the widths at one depth are summed and
				// centered on the implement's center offset.
				double totalWidth = 0d;

				List<ADAPTSection> sections = new List<ADAPTSection>();
				foreach (DeviceElementUse deviceElementUse in operation.GetDeviceElementUses(depth).OrderBy(s => s.Order))
				{
					// Create section
					ADAPTSection theSection = new ADAPTSection(deviceElementUse, catalog);
					// Find section width
					var deviceElementConfiguration = theSection.DeviceElementConfiguration;
					if (deviceElementConfiguration is ImplementConfiguration implement)
					{
						if (implement.PhysicalWidth != null)
						{
							// Widths are converted from the configuration's unit to meters; a
							// configuration of another kind, or one without a width, leaves the
							// section width as constructed.
							theSection.Width = mpnUOMConverter.ConvertUnits(implement.PhysicalWidth.Value.Value, implement.PhysicalWidth.Value.UnitOfMeasure.Code, OffsetUnit);
						}
					}
					else if (deviceElementConfiguration is SectionConfiguration sectionConfiguration)
					{
						if (sectionConfiguration.SectionWidth != null)
						{
							theSection.Width = mpnUOMConverter.ConvertUnits(sectionConfiguration.SectionWidth.Value.Value, sectionConfiguration.SectionWidth.Value.UnitOfMeasure.Code, OffsetUnit);
						}
					}
					// The eclipse datafile does not have section widths specified for some fields under the master section
					// In this case, MFAT sets widths to the overall machine width as a workaround
					if (depth == 0 && theSection.Width == 0)
					{
						// A depth 0 section still at zero width takes the implement width, so a
						// single top section spans the machine.
						theSection.Width = machineData.Width;
					}
					// This running total includes the widths filled in from the implement just
					// above.
					totalWidth += theSection.Width;
					sections.Add(theSection);
				}

				// Check if total width exceeds the machine width, if so update the machineData width to use the larger width
				if (totalWidth > machineData.Width)
				{
					// Width only grows: if the sections at one depth sum past it, the implement is
					// widened, and later depths and GetComponent use the wider value.
					machineData.Width = totalWidth;
				}
				// Sections are packed edge to edge from the left of the summed width; a center
				// offset of 0 with widths 3 and 3 gives edges -3 to 0 and 0 to 3, with centers
				// -1.5 and 1.5.
				double leftEdge = machineData.CenterOffset - (totalWidth / 2);

				// Once section widths are determined, then can set section edges
				foreach (var section in sections)
				{
					section.LeftEdge = leftEdge;
					section.CenterOffset = leftEdge + (section.Width / 2);
					section.RightEdge = leftEdge + section.Width;
					leftEdge += section.Width;

					if (depth > 0)
					{
						// Set parent section by checking which parent section has the current section centeroffset between the parent section edges
						var possibleParentSections = machineData.Sections.FindAll(s => s.Depth == depth - 1);
						// A lone section one level up is the parent of all; otherwise the parent
						// is the one whose span from left edge up to but excluding right edge
						// holds this section's center, with null when none does and an exception
						// from SingleOrDefault when two do.
						if (possibleParentSections.Count == 1)
						{
							section.ParentSection = possibleParentSections[0];
						}
						else
						{
							section.ParentSection = possibleParentSections.SingleOrDefault(s => section.CenterOffset >= s.LeftEdge && section.CenterOffset < s.RightEdge);
						}
					}

					// Load working datas
					var workingDatas = section.DeviceElementUse.GetWorkingDatas().ToList();

					// find and keep track of rate sensors for multi product operations (a.k.a. multi-varieties)
					section.ProductIndexWorkingData = workingDatas.FirstOrDefault(w => w.Representation != null && w.Representation.Code == "vrProductIndex") as NumericWorkingData;

					// ParentSection is already set here, because IncludeDataOnSection drops codes
					// that an ancestor holds, and ancestors were filled in earlier passes of the
					// depth loop.
					foreach (var workingData in workingDatas)
					{
						if (IncludeDataOnSection(workingData, section))
						{
							if (workingData is NumericWorkingData)
							{
								// Distance, heading and product index are numeric but kept out of
								// FCDData, so AddSensors makes no sensors for them; either map
								// keeps only the first working data for each code.
								if (workingData.Representation.Code == "vrDistanceTraveled" || workingData.Representation.Code == "vrHeading" || workingData.Representation.Code == "vrProductIndex")
								{
									if (!section.NonFCDData.ContainsKey(workingData.Representation.Code))
									{
										section.NonFCDData.Add(workingData.Representation.Code, workingData);
									}
								}
								else if (!section.FCDData.ContainsKey(workingData.Representation.Code))
								{
									section.FCDData.Add(workingData.Representation.Code, workingData);
								}
							}
							else if (!section.NonFCDData.ContainsKey(workingData.Representation.Code))
							{
								// Non-numeric data goes to NonFCDData, again first per code.
								section.NonFCDData.Add(workingData.Representation.Code, workingData);
							}
						}
					}
				}

				// Sections are appended only after the whole depth, so the parent search above
				// sees only shallower levels.
				machineData.Sections.AddRange(sections);
			}
			// Child lists are filled in one pass after all depths, from each section's
			// ParentSection.
			machineData.Sections.ForEach(section => section.ChildSections.AddRange(machineData.Sections.Where(s => s.ParentSection != null && s.ParentSection.Equals(section))));
		}

		/// <summary>
		/// Collects one identifier per implement or machine configuration whose device element is
		/// found in the catalog; configurations of other kinds add nothing.
		/// </summary>
		private static List<mpnCardMachineIdentifier> GetIdentifierData(ADAPTImplement machineData, ApplicationDataModel adm)
		{
			var identfiers = new List<mpnCardMachineIdentifier>();
			foreach (DeviceElementConfiguration deviceElementConfiguration in machineData.DeviceElementConfigurations)
			{
				if (deviceElementConfiguration is ImplementConfiguration implement)
				{
					// SingleOrDefault throws if the catalog holds two device elements with the
					// same reference id.
					var deviceElement = adm.Catalog.DeviceElements.SingleOrDefault(d => d.Id.ReferenceId == implement.DeviceElementId);
					if (deviceElement != null)
					{
						identfiers.Add(GetIdentifier(deviceElement, adm, mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Implement));
					}
				}
				if (deviceElementConfiguration is MachineConfiguration vehicle)
				{
					var deviceElement = adm.Catalog.DeviceElements.SingleOrDefault(d => d.Id.ReferenceId == vehicle.DeviceElementId);
					if (deviceElement != null)
					{
						identfiers.Add(GetIdentifier(deviceElement, adm, mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Vehicle));
					}
				}
			}

			return identfiers;
		}

		/// <summary>
		/// The equipment type starts as the device classification and is replaced by the device
		/// model's description when a model with the element's DeviceModelId exists.
		/// </summary>
		internal static mpnCardMachineIdentifier GetIdentifier(DeviceElement det, ApplicationDataModel adm, mpnCardMachineIdentifier.mpnCardMachineIdentifierType type)
		{
			var id = new mpnCardMachineIdentifier(type);
			id.EquipmentType = det.DeviceClassification?.Value?.Value;
			// A manufacturer id of 0 counts as none and leaves Make unset.
			if (det.ManufacturerId != 0)
			{
				id.Make = adm.Catalog.Manufacturers.FirstOrDefault(m => m.Id.ReferenceId == det.ManufacturerId)?.Description;
			}
			id.Name = det.Description;
			id.SerialNumber = det.SerialNumber;
			var model = adm.Catalog.DeviceModels.FirstOrDefault(d => d.Id.ReferenceId == det.DeviceModelId);
			if (model != null)
			{
				id.EquipmentType = model.Description;
			}
			return id;
		}

		/// <summary>
		/// Keeps each code on the highest section that reports it: recording status and product
		/// index are kept at every level, any other code is dropped when an ancestor holds it in
		/// FCDData or NonFCDData, and data without a representation is dropped.
		/// </summary>
		internal static bool IncludeDataOnSection(WorkingData workingData, ADAPTSection section)
		{
			if (workingData.Representation == null)
			{
				return false;
			}
			else if (workingData.Representation.Code == "dtRecordingStatus")
			{
				return true;
			}
			else if (workingData.Representation.Code == "vrProductIndex")
			{
				return true;
			}
			else
			{
				for (ADAPTSection parentSection = section.ParentSection; parentSection != null; parentSection = parentSection.ParentSection)
				{
					if (parentSection.FCDData.ContainsKey(workingData.Representation.Code) || parentSection.NonFCDData.ContainsKey(workingData.Representation.Code))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Gets the component for one section from mpnCardComponent.GetComponent under its parent's
		/// component, sets its offsets and width, then adds its sensors; when the parent component
		/// is not found, the component is placed under the machine.
		/// </summary>
		private static mpnCardComponent GetComponent(mpnCardMachine machine,
			string componentName,
			ADAPTSection section,
			mpnCardComponent masterComponent,
			ADAPTImplement machineData,
			int depth,
			IEnumerable<Product> operationProducts,
			mpnCardProducts cardProducts,
			ApplicationDataModel model,
			List<string> rateSensors,
			bool isHarvest = false)
		{
			string componentRef = string.Empty;
			if (section != null)
			{
				componentRef = section.DeviceElementUse.Id.ReferenceId.ToString();
			}
			else if (depth == -1)
			{
				// With no section, depth -1 uses the "top" code; any other depth leaves the
				// reference empty.
				componentRef = "top";
			}

			// Find the parent component under the current componentName, if it already exists
			mpnCardComponent parentComponent = null;
			double lateralOffset = 0;
			if (section != null)
			{
				lateralOffset = section.CenterOffset;
				if (section.ParentSection != null)
				{
					parentComponent = machine.AllComponents.SingleOrDefault(c => c.SrcObject != null && c.SrcObject.Equals(section.ParentSection));
					// A child's lateral offset is relative to its parent's center: a section
					// centered at 1.5 under a parent centered at 3 gets -1.5.
					lateralOffset = section.CenterOffset - section.ParentSection.CenterOffset;
				}
				else if (section.Depth == 0)
				{
					// A depth 0 section without a parent goes under the "top" component when one
					// exists, else under the machine.
					parentComponent = machine.AllComponents.SingleOrDefault(c => c.Code == "top");
				}
			}
			mpnCardComponent component = mpnCardComponent.GetComponent(parentComponent ?? (mpnFieldOpResource)machine, componentName, componentRef);

			component.LateralOffset = lateralOffset;
			component.InlineOffset = machineData.InlineOffset;
			component.VerticalOffset = 0;
			// A component built while no master exists yet spans the whole implement; after that
			// each takes its section width.
			if (masterComponent == null)
			{
				component.Width = machineData.Width;
			}
			else
			{
				component.Width = section.Width;
			}
			component.WidthMode = isHarvest ? mpnSourceModes.HarvestStatus : mpnSourceModes.Specified;
			component.EngagedMode = mpnSourceModes.HarvestStatus;
			component.SrcObject = section;
			if (section != null && section.DeviceElementUse.Id.UniqueIds.Count > 0)
			{
				// Only a UUID id that parses as a Guid becomes SrcKey; otherwise SrcKey is left as
				// GetComponent returned it.
				var uniqueId = section.DeviceElementUse.Id.UniqueIds.FirstOrDefault(id => id.IdType == IdTypeEnum.UUID);
				if (uniqueId != null)
				{
					if (Guid.TryParse(uniqueId.Id, out Guid key))
					{
						component.SrcKey = key;
					}
				}
			}
			if (section != null)
			{
				AddSensors(section, component, cardProducts, machine, model.Catalog, operationProducts, rateSensors, isHarvest);
			}

			return component;
		}

		/// <summary>
		/// The codes are compared with working data representation codes in AddSensors and with
		/// ancestor sensor names in the product-index copying, so overriding this list changes
		/// both.
		/// </summary>
		public virtual List<string> GetRateSensorCodes()
		{
			return new List<string>() {
				// Deere Seed Rate Sensor Codes
				// Deere displays seed rates in seeds/min and error percentage
				"vrSeedRateSeedsMeasured",
				"vrSeedRateSeedsActual",
				"vrSeedRateSeedsTarget",

				// Deere only gives mass/min errors, so use it over seeds/min errors
				"vrSeedRateMassActual",
				"vrSeedRateMassTarget",

				// Deere Applications Rate Sensor Codes
				"vrAppRateVolumeMeasured",
				"vrAppRateVolumeActual",
				"vrAppRateVolumeTarget",

				"vrAppRateMassMeasured",
				"vrAppRateMassActual",
				"vrAppRateMassTarget",

				// Deere harvest rate sensors
				"vrYieldWetMassFlow",
				"vrForageWetMassFlow",
				"vrCottonWetMassFlow"
			};
		}

		/// <summary>
		/// Builds the sensors of one section's component in passes: measured sensors from FCD data
		/// with target readings held back, sensors for derived values, copies of ancestor rate
		/// sensors for product-index sections, and finally the targets attached to a matching
		/// actual or measured sensor.
		/// </summary>
		private static void AddSensors(
			ADAPTSection section,
			mpnCardComponent component,
			mpnCardProducts cardProducts,
			mpnCardMachine machine,
			Catalog catalog,
			IEnumerable<Product> operationProducts,
			List<string> rateSensors,
			bool isHarvest = false)
		{
			Dictionary<WorkingData, string> targetMeters = new Dictionary<WorkingData, string>();
			foreach (var fcdMeter in section.FCDData.Values)
			{
				// Set point data never becomes a sensor.
				if (fcdMeter.Representation.Code.Contains("SetPoint"))
				{
					continue;
				}

				// handle master sensors
				// find an available product container for master sensor's working data source
				List<mpnCardContainer> avaliableProductContainers = new List<mpnCardContainer>();

				var sensorRef = fcdMeter.Representation.Code;
				// Only rate codes are split per product: each operation product gets a card
				// product in the meter's unit and a container; with several products, the
				// classification set by the last one is used for all of them.
				if (rateSensors.Contains(fcdMeter.Representation.Code)) //Looking for rate sensors
				{
					foreach (Product product in operationProducts)
					{
						// Rate meters must be numeric working data for this unit lookup.
						var unit = mpnUOM.GetUnit((fcdMeter as NumericWorkingData).UnitOfMeasure.Code);
						var cardProduct = GetCardProduct(cardProducts, product, catalog, unit, isHarvest);

						if (fcdMeter.Representation.Code == "vrYieldWetMassFlow")
						{
							sensorRef = "GrainFlow";
						}
						else if (fcdMeter.Representation.Code == "vrForageWetMassFlow")
						{
							sensorRef = "MassFlow";
						}
						else if (fcdMeter.Representation.Code == "vrCottonWetMassFlow")
						{
							sensorRef = "CottonFlow";
						}
						else if (cardProduct == null)
						{
							// GetCardProduct returns null only for a null product; such a rate is
							// classified "UnknownRate" and gets no container.
							sensorRef = "UnknownRate";
						}
						else
						{
							sensorRef = mpnCardProduct.GetSensorClassification(cardProduct);						
						}
						var container = GetContainer(machine, cardProduct);

						if (container != null)
						{
							avaliableProductContainers.Add(container);
						}
					}
				}
				else if (fcdMeter.Representation.Code == "vrHarvestMoisture")  //Deere monitor returns the moisture in a different rep code than [vrCaptureMoisture] so we'll map it directly, becuase it's Grain Moisture
				{
					sensorRef = "GrainMoisture";
				}

				if (fcdMeter.Representation.Code.Contains("Target"))  //The code expects the master sensors be filled before the slave sensors
				{
					targetMeters.Add(fcdMeter, sensorRef);

					continue;
				}

				// Non-rate data, or rate data without any container, gets one sensor coded by its
				// representation code.
				if (avaliableProductContainers.Count == 0)
				{
					// Add the working data reading as a master sensor
					GetSensor(fcdMeter, null, fcdMeter.Representation.Code, sensorRef, mpnSensorType.Measured);
				}
				else
				{
					// Do not create master sensors for data that do not correspond to the current cropvarietyproduct

					// create a sensor for each container
					foreach (var container in avaliableProductContainers.Where(c => operationProducts.Contains(c.Product.SrcObject as Product)))
					{
						// Each container gets its own sensor, coded by the meter code and the
						// container name, e.g. "vrAppRateVolumeActual_UAN Container"; the filter
						// above skips containers whose product is not in the operation list.
						var masterCode = fcdMeter.Representation.Code + "_" + (container?.Name ?? string.Empty);

						GetSensor(fcdMeter, container, masterCode, sensorRef, mpnSensorType.Measured);
					}
				}
			}

			// Values derived from the section's data: a sensor of their classification; a derived flow fills the operation's product
			// containers in the place of the data it is derived from
			foreach (ADAPTDerivedData derivedData in section.DerivedData)
			{
				// Only grain and mass flow are split per product; any other derived value gets one
				// sensor with no container, through the single null from DefaultIfEmpty.
				var containers = new List<mpnCardContainer>();
				if (derivedData.Classification == "GrainFlow" || derivedData.Classification == "MassFlow")
				{
					foreach (Product product in operationProducts)
					{
						var container = GetContainer(machine, GetCardProduct(cardProducts, product, catalog, derivedData.Unit, isHarvest));
						if (container != null)
						{
							containers.Add(container);
						}
					}
					// Sources are matched by reference, so only sensors built from that same
					// working data object lose their container.
					foreach (var sourceSensor in component.Sensors.Where(s => s.SensorValues.Any(v => (object)v.SrcSensor == derivedData.Source)))
					{
						sourceSensor.Container = null;
					}
				}
				foreach (var container in containers.DefaultIfEmpty())
				{
					// The sensor code gains "_" and the container name only when there is a
					// container.
					var sensor = mpnCardSensor.GetCardSensor(component, container, derivedData.Name, derivedData.Name + (container == null ? string.Empty : "_" + container.Name), derivedData.Classification, derivedData.Unit, null);
					sensor.AddSensorValue(derivedData.Name, mpnSensorType.Measured, derivedData);
				}
			}

			if (!isHarvest)
			{
				// When no child section has a product index, add sensors for the rate meters of the parent components
				if (section.HasProductIndex && !section.ChildSections.Any(c => c.HasProductIndex))
				{
					// Every ancestor component is visited, and each of its rate sensors is copied
					// onto this component with a code carrying the section's depth and order, e.g.
					// "code:2.1", keeping the ancestor's container and classification;
					// GetApplicationMachine may later remove the ancestor's original.
					for (var parentComponent = component.Parent as mpnCardComponent; parentComponent != null; parentComponent = parentComponent.Parent as mpnCardComponent)
					{
						if (parentComponent.Sensors != null)
						{
							foreach (var productIndexMeter in parentComponent.Sensors.Where(s => rateSensors.Contains(s.Name)))
							{
								var referenceName = $"{productIndexMeter.Code}:{section.Depth}.{section.Order}";
								var sensorRef = productIndexMeter.Classification;

								var componentData = productIndexMeter.SensorValues.GetBestValue().SrcSensor as WorkingData;
								GetSensor(componentData, productIndexMeter.Container, referenceName, sensorRef, mpnSensorType.Measured);

							}
						}
					}
				}
			}

			// Handle slave sensors
			// Now that all the master sensors are defined, process the slave meters, which need to exist before locating their masters.
			if (component.Sensors != null)
			{
				// Each held-back target joins the first sensor whose code starts with the matching
				// Actual code, else the Measured code; vrAppRateVolumeTarget looks for
				// vrAppRateVolumeActual and then vrAppRateVolumeMeasured. If the component has no
				// sensor collection, the targets are not added.
				foreach (var targetMeter in targetMeters.Keys)
				{
					var masterMeter = component.Sensors.FirstOrDefault(s => s.Code.StartsWith(targetMeter.Representation.Code.Replace("Target", "Actual")))
						?? component.Sensors.FirstOrDefault(s => s.Code.StartsWith(targetMeter.Representation.Code.Replace("Target", "Measured")));
					if (masterMeter != null)
					{
						masterMeter.AddSensorValue(targetMeter.Representation.Description, mpnSensorType.Target, targetMeter);
					}
					else if (cardProducts.Any())	//Can't rely on the master sensors since there may not be any if the product didn't match
					{
						// Without a matching sensor, one target sensor is made for each card
						// product that belongs to the operation, coded like the measured ones so
						// that codes line up by container.
						foreach (var cardProduct in cardProducts.Where(p => operationProducts.Contains(p.SrcObject)))
						{
							var container = GetContainer(machine, cardProduct);
							var sensorName = targetMeter.Representation.Code + "_" + (container?.Name ?? string.Empty);

							GetSensor(targetMeter, container, sensorName, targetMeters[targetMeter], mpnSensorType.Target);
						}
					}
                    else
                    {
						// With no card products at all, one target sensor is made without a
						// container.
						GetSensor(targetMeter, null, targetMeter.Representation.Code, targetMeters[targetMeter], mpnSensorType.Target);
					}
				}
			}

			void GetSensor(WorkingData fcdMeter, mpnCardContainer container, string sensorRef, string sensorClassification, mpnSensorType sensorType)
			{
				// Any code containing "Moisture" is read as a percent fraction whatever its stated
				// unit; other data takes its unit from the unit of measure code.
				var unit = (fcdMeter as NumericWorkingData).Representation.Code.Contains("Moisture") ? mpnUnits.PercentFraction : mpnUOM.GetUnit((fcdMeter as NumericWorkingData).UnitOfMeasure.Code);
				var sensor = mpnCardSensor.GetCardSensor(component, container, fcdMeter.Representation.Code, sensorRef, sensorClassification, unit, null);
				// Add raw data to master sensor
				sensor.AddSensorValue(fcdMeter.Representation.Code, sensorType, fcdMeter);
			}
		}

		/// <summary>
		/// The slave's code joins the component code and the master code with a colon, and its name
		/// joins the two names the same way; container, classification and unit come from the
		/// master, which is also passed as its master.
		/// </summary>
		internal static mpnCardSensor GetSlaveSensor(mpnCardComponent component, mpnCardSensor masterSensor)
		{
			var sensorRef = component.Code + ":" + masterSensor.Code;
			var cs = mpnCardSensor.GetCardSensor(component, masterSensor.Container, component.Name + ":" + masterSensor.Name, sensorRef, masterSensor.Classification, masterSensor.Unit, masterSensor);
			return cs;
		}

		/// <summary>
		/// A slave is due only when the master sits on masterComponent, the component has a sensor
		/// collection with no slave of that master yet, and the master's best reading comes from a
		/// rate code.
		/// </summary>
		private static bool ShouldCreateSlaveSensor(mpnCardComponent component, mpnCardSensor master, mpnCardComponent masterComponent, List<string> rateSensors)
		{
			WorkingData workingData = null;
			if (master.SensorValues.Count > 0)
			{
				workingData = master.SensorValues.GetBestValue().SrcSensor as WorkingData;
			}
			return (master.Parent.Key == masterComponent.Key) && component.Sensors != null && (!component.Sensors.Any(s => s.MasterSensor != null && s.MasterSensor.Key == master.Key) && workingData != null && rateSensors.Contains(workingData.Representation.Code));
		}

		/// <summary>
		/// No card product means no container; otherwise the container is requested under the card
		/// product's key, with the product name plus " Container".
		/// </summary>
		private static mpnCardContainer GetContainer(mpnCardMachine machine, mpnCardProduct cardProduct)
		{
			if (cardProduct != null)
			{
				var key = cardProduct.Key;
				return mpnCardContainer.GetContainer(machine, cardProduct, cardProduct.Name + " Container", key);
			}
			return null;
		}

		/// <summary>
		/// Returns null when no catalog product has the reference id.
		/// </summary>
		internal static Product GetAdaptProduct(Catalog catalog, int id)
		{
			return catalog.Products.FirstOrDefault(p => p.Id.ReferenceId == id);
		}

		/// <summary>
		/// Explicit product ids are used first; without them, products are matched through the
		/// operation's unique id from one source, which must appear in a product's comma-separated
		/// WorkingFunctionId context item; with neither, null is returned, which callers treat as
		/// no products.
		/// </summary>
		public virtual IEnumerable<Product> GetAdaptProducts(Catalog catalog, OperationData operationDatum)
		{
			if (operationDatum.ProductIds.Any())
			{
				return catalog.Products.Where(p => operationDatum.ProductIds.Contains(p.Id.ReferenceId));
			}
			else if (operationDatum.Id.UniqueIds.Any(i => i.Source == "http://www.deere.com"))
			{
				// Single throws if the operation carries two ids from that source.
				var videSefiId = operationDatum.Id.UniqueIds.Single(i => i.Source == "http://www.deere.com").Id;

				var products = catalog.Products.Where(p => p.ContextItems.Any(c => c.Code == "WorkingFunctionId" && c.Value.Split(',').Contains(videSefiId)));
				// A harvest keeps only the first matching product; other operations keep all
				// matches.
				if (operationDatum.OperationType != OperationTypeEnum.Harvesting)
				{
					return products;
				}
				else if (products.Any())
				{
					return products.First().ToEnumerable();
				}
				return products;
			}
			return null;
		}
		/// <summary>
		/// Card products are cached in cardProducts by reference id, so the same product always
		/// gives the same card product; a new one gets a name, type, form, unit, source and key
		/// before it is added, and a mix also builds its carrier and ingredient elements through
		/// recursive calls.
		/// </summary>
		internal static mpnCardProduct GetCardProduct(mpnCardProducts cardProducts, Product product, Catalog catalog, mpnUnits unit, bool isHarvest = false)
		{
			if (product != null)
			{
				var cardProduct = cardProducts.SingleOrDefault(cp => cp.Code == product.Id.ReferenceId.ToString());
				if (cardProduct == null)
				{
					string productName = product.Description;
					// For a harvest, a crop variety takes its crop's name when the crop is in the
					// catalog; for other operations, a product without a description, or a mix, is
					// named "Product Mix".
					if (isHarvest)
					{
						if (product is CropVarietyProduct seed)
						{
							var crop = catalog.Crops.FirstOrDefault(c => c.Id.ReferenceId == seed.CropId);
							if (crop != null)
							{
								productName = crop.Name;
							}
						}
					}
					else if (product.Description == null || product is MixProduct)
					{
						productName = "Product Mix";
					}
					cardProduct = new mpnCardProduct(productName, product.Id.ReferenceId.ToString());
					cardProduct.Type = isHarvest ? mpnProductType.Crop : GetProductType(product);
					cardProduct.Form = GetProductForm(product, cardProduct.Type);
					cardProduct.AppUnit = unit;
					cardProduct.AppUnitFactor = 1;
					cardProduct.SrcObject = product;
					if (product.Id.UniqueIds.Count > 0 && product.Id.UniqueIds[0].IdType == IdTypeEnum.UUID)
					{
						// The key comes only from the first unique id, and only when it is a UUID
						// that parses to a non-empty Guid.
						if (Guid.TryParse(product.Id.UniqueIds[0].Id, out Guid key) && key != Guid.Empty)
						{
							cardProduct.SrcKey = key;
						}
					}

					if (cardProduct.Type == mpnProductType.Mix)
					{
						var mp = cardProduct;
						var mix = product as MixProduct;
						// Exactly one carrier component is expected: none raises the
						// ApplicationException below, and more than one makes SingleOrDefault
						// throw.
						var carrierData = product.ProductComponents.SingleOrDefault(item => item.IsCarrier);
						mpnCardProductMixElement carrier = null;
						var farm = mp.AppUnit;
						if (carrierData != null)
						{
							var adaptCarrier = GetAdaptProduct(catalog, carrierData.IngredientId);
							carrier = new mpnCardProductMixElement();
							// Ingredients are resolved through the same cache, with the mix's unit
							// and non-harvest handling.
							carrier.MixElementProduct = GetCardProduct(cardProducts, adaptCarrier, catalog, unit);
							carrier.MixCompositionFactor = 1;
							carrier.SolutionRate = mix.TotalQuantity.Value.Value;
							if (mix.TotalQuantity.UserProvidedUnitOfMeasure != null)
							{
								// A user-provided unit on the total quantity replaces the mix's
								// application unit for the carrier's rates and for each
								// ingredient's carrier rate unit.
								farm = mpnUOM.GetUnit(mix.TotalQuantity.UserProvidedUnitOfMeasure.Code);
							}
							carrier.SolutionRateUnit = farm;
							carrier.CarrierRateUnit = farm;
							mp.Carrier = carrier;
							mp.MixElements.Add(carrier);
						}
						else
						{
							throw new ApplicationException("Unable to determine carrier for product mix.");
						}


						foreach (var component in product.ProductComponents)
						{
							if (!component.IsCarrier)
							{
								var adaptCarrier = GetAdaptProduct(catalog, component.IngredientId);
								var element = new mpnCardProductMixElement();
								element.MixElementProduct = GetCardProduct(cardProducts, adaptCarrier, catalog, unit);
								element.SolutionRate = component.Quantity.Value.Value;
								mpnUnits localMajorUnit = mpnUnits.Undefined;
								if (component.Quantity.UserProvidedUnitOfMeasure != null)
								{
									localMajorUnit = mpnUOM.GetUnit(component.Quantity.UserProvidedUnitOfMeasure.Code);
								}
								element.SolutionRateUnit = localMajorUnit;
								element.CarrierRateUnit = farm;
								if (carrier.SolutionRate > 0)
								{
									// The composition factor is the ingredient quantity over the
									// carrier's solution rate, so 2 over a total of 100 gives
									// 0.02; when the carrier rate is zero or less, the factor is
									// left unset.
									element.MixCompositionFactor = element.SolutionRate / carrier.SolutionRate;
								}
								mp.MixElements.Add(element);
							}
						}
					}
					// The mix is added after its ingredients, which their own recursive calls have
					// already added.
					cardProducts.Add(cardProduct);
				}
				return cardProduct;
			}
			return null;
		}


		/// <summary>
		/// Solid seed products take the Seed form; gas and any unmapped form are Undefined.
		/// </summary>
		private static mpnProductForm GetProductForm(Product product, mpnProductType productType)
		{
			switch (product.Form)
			{
				case ProductFormEnum.Liquid:
					return mpnProductForm.Liquid;
				case ProductFormEnum.Solid:
					if (productType == mpnProductType.Seed)
					{
						return mpnProductForm.Seed;
					}
					else
					{
						return mpnProductForm.Solid;
					}
				case ProductFormEnum.Gas:
				case ProductFormEnum.Undefined:
				default:
					return mpnProductForm.Undefined;
			}
		}

		/// <summary>
		/// Contains product types that can be referenced by an operation.
		/// Some products may be omitted.
		/// </summary>
		private static mpnProductType GetProductType(Product product)
		{
			// Application products in the Chemical category are reported as Chemical; product
			// types without a case give Unknown.
			switch (product.ProductType)
			{
				case ProductTypeEnum.Fertilizer:
					return mpnProductType.Fertilizer;
				case ProductTypeEnum.Application:
					if (product.Category == CategoryEnum.Chemical)
					{
						return mpnProductType.Chemical;
					}
					return mpnProductType.Application;
				case ProductTypeEnum.Mix:
					return mpnProductType.Mix;
				case ProductTypeEnum.Seed:
					return mpnProductType.Seed;
				default:
					return mpnProductType.Unknown;
			}
		}
	}
}
