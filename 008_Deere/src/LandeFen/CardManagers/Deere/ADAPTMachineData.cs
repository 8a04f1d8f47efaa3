/*
 * Builds a description of the equipment an operation was logged with, from an ADAPT catalog. The
 * constructor follows each equipment configuration's first connector to its device element
 * configuration, device element and device model, and keeps them in three parallel lists. The
 * catalog-and-operation constructor then hands the instance to
 * ADAPTResourceFactory.LoadMachineData to fill in the sections and other data.
 * LoadReferenceWidthsAndOffsets reads the width, offsets and Guid keys. The per-record methods
 * read distance, heading and engaged width through those sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using TorraNor.Utilities.UOM;
using Guid = System.Guid;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Products;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>The implement an operation was logged with: its device elements, widths and offsets, and its sections.</summary>
    public class ADAPTImplement
    {
        #region Data

        /// <summary>
        /// Meters per unit of the distance data. It is found on the first read that has a value in
        /// GetDistance and reused after that, and zero means not yet found. Example: for data in
        /// centimeters the factor is 0.01, so a reading of 250 gives 2.5.
        /// </summary>
        private double _distanceConversion;

        /// <summary>
        /// Cache for MaxDepth; null until it is first read.
        /// </summary>
        private int? _maxDepth;

        /// <summary>
        /// Set by the catalog constructor or the Name setter; while it is null, Name composes a
        /// name from the device descriptions.
        /// </summary>
        private string _name;

        #endregion

        #region Constructor

        /// <summary>An implement a derived class fills itself.</summary>
        public ADAPTImplement()
        {
            // With every list empty, Name yields an empty string and MaxDepth yields 0.
            DeviceElementConfigurations = new List<DeviceElementConfiguration>();
            DeviceElements = new List<DeviceElement>();
            DeviceModels = new List<DeviceModel>();
            Products = new List<Product>();
            Sections = new List<ADAPTSection>();
        }

        /// <summary>The implement of the operation's equipment, named as given, with its sections and their data.</summary>
        public ADAPTImplement(Catalog catalog, OperationData operation, string machineName)
            : this(new EquipmentConfigurationGroup { EquipmentConfigurations = catalog.EquipmentConfigurations.Where(e => operation.EquipmentConfigurationIds.Contains(e.Id.ReferenceId)).ToList() }, catalog)
        {
            // The base call has already kept only the catalog configurations whose reference ids
            // the operation lists and built the device lists from them. With the name set here,
            // Name returns it as given instead of composing one.
            _name = machineName;
            // The factory receives this instance after the device lists exist and fills the
            // sections and remaining data.
            ADAPTResourceFactory.LoadMachineData(this, operation, catalog);
        }

        /// <summary>
        /// Each lookup matches on reference ids: Connector1Id to a catalog connector, then to its
        /// device element configuration, device element and device model.
        /// </summary>
        public ADAPTImplement(EquipmentConfigurationGroup equipConfigGroup, Catalog catalog)
        {
            DeviceElementConfigurations = new List<DeviceElementConfiguration>();
            DeviceElements = new List<DeviceElement>();
            DeviceModels = new List<DeviceModel>();
            Products = new List<Product>();
            Sections = new List<ADAPTSection>();

            // A configuration whose connector isn't found adds nothing to any list. Otherwise
            // exactly one entry, possibly null, goes to each of the three lists, so index i means
            // the same configuration in all of them, which Name relies on.
            foreach (EquipmentConfiguration equipConfig in equipConfigGroup.EquipmentConfigurations)
            {
                Connector rootConnector = catalog.Connectors.FirstOrDefault(c => c.Id.ReferenceId == equipConfig.Connector1Id);
                if (rootConnector != null)
                {
                    DeviceElementConfiguration elementConfig = catalog.DeviceElementConfigurations.FirstOrDefault(
                        d => d.Id.ReferenceId == rootConnector.DeviceElementConfigurationId);
                    // Added even when null, so the indexes of the three lists stay aligned.
                    DeviceElementConfigurations.Add(elementConfig);
                    if (elementConfig != null)
                    {
                        DeviceElement det =
                            catalog.DeviceElements.FirstOrDefault(
                                d => d.Id.ReferenceId == elementConfig.DeviceElementId);
                        DeviceElements.Add(det);

                        if (det != null)
                        {
                            DeviceModel model = catalog.DeviceModels.FirstOrDefault(
                                d => d.Id.ReferenceId == det.DeviceModelId);
                            DeviceModels.Add(model);
                        }
                        else
                        {
                            // Null placeholder keeps DeviceModels aligned with DeviceElements.
                            DeviceModels.Add(null);
                        }
                    }
                    else
                    {
                        // Both placeholders are needed because the configuration entry was already
                        // added above.
                        DeviceElements.Add(null);
                        DeviceModels.Add(null);
                    }
                }
            }
        }

        #endregion

        #region Classes

        #endregion

        #region Interface

        #region Public Properties

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the first ImplementConfiguration and first MachineConfiguration are read. Width
        /// prefers PhysicalWidth over Width, and every value is converted to
        /// ADAPTResourceFactory.OffsetUnit. Properties whose source is absent keep their current
        /// values.
        /// </summary>
        internal void LoadReferenceWidthsAndOffsets(Catalog catalog)
        {
            ImplementConfiguration implementConfig = DeviceElementConfigurations.OfType<ImplementConfiguration>().FirstOrDefault();
            if (implementConfig != null)
            {
                // If PhysicalWidth is set, we prefer to use that over Width.
                if (implementConfig.PhysicalWidth != null)
                {
                    this.Width = mpnUOMConverter.ConvertUnits(implementConfig.PhysicalWidth.Value.Value, implementConfig.PhysicalWidth.Value.UnitOfMeasure.Code, ADAPTResourceFactory.OffsetUnit.ToString());
                }
                else if (implementConfig.Width != null)
                {
                    this.Width = mpnUOMConverter.ConvertUnits(implementConfig.Width.Value.Value, implementConfig.Width.Value.UnitOfMeasure.Code, ADAPTResourceFactory.OffsetUnit.ToString());
                }

                if (implementConfig.ControlPoint != null)
                {
                    // The control point's YOffset becomes the lateral center offset and its
                    // XOffset the inline offset.
                    this.CenterOffset = mpnUOMConverter.ConvertUnits(implementConfig.ControlPoint.YOffset.Value.Value,
                        implementConfig.ControlPoint.YOffset.Value.UnitOfMeasure.Code, ADAPTResourceFactory.OffsetUnit.ToString());

                    this.InlineOffset = mpnUOMConverter.ConvertUnits(implementConfig.ControlPoint.XOffset.Value.Value,
                        implementConfig.ControlPoint.XOffset.Value.UnitOfMeasure.Code, ADAPTResourceFactory.OffsetUnit.ToString());
                }

                // Key of the implement's root device element; null when the element isn't found or
                // its first id isn't a UUID.
                DeviceElement implementRoot = catalog.DeviceElements.FirstOrDefault(det => det.Id.ReferenceId == implementConfig.DeviceElementId);
                this.SrcImplementKey = GetDeviceElementKey(implementRoot);
            }

            MachineConfiguration machineConfig = DeviceElementConfigurations.OfType<MachineConfiguration>().FirstOrDefault();
            if (machineConfig != null)
            {
                // Same lookup for the machine; SrcMachineKey stays unset without a
                // MachineConfiguration.
                DeviceElement machineRoot = catalog.DeviceElements.FirstOrDefault(det => det.Id.ReferenceId == machineConfig.DeviceElementId);
                this.SrcMachineKey = GetDeviceElementKey(machineRoot);
            }
        }

        /// <summary>
        /// Only the first unique id is examined. A null element, no ids, a type other than UUID, or
        /// text that doesn't parse all give null.
        /// </summary>
        protected Guid? GetDeviceElementKey(DeviceElement deviceElement)
        {
            if (deviceElement != null && deviceElement.Id.UniqueIds.Count > 0 && 
                deviceElement.Id.UniqueIds[0].IdType == IdTypeEnum.UUID)
            {
                Guid guid = Guid.Empty;
                if (Guid.TryParse(deviceElement.Id.UniqueIds[0].Id, out guid))
                {
                    return guid;
                }
            }

            return null;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Parallel with DeviceElements and DeviceModels; entries may be null.
        /// </summary>
        internal List<DeviceElementConfiguration> DeviceElementConfigurations { get; set; }

        internal List<DeviceElement> DeviceElements { get; set; }

        internal List<DeviceModel> DeviceModels { get; set; }

        public Guid? SrcMachineKey { get; set; }

        public Guid? SrcImplementKey { get; set; }

        /// <summary>
        /// In ADAPTResourceFactory.OffsetUnit, like the two offsets; 0 until
        /// LoadReferenceWidthsAndOffsets finds a width.
        /// </summary>
        public double Width { get; set; }

        public double CenterOffset { get; set; }

        public double InlineOffset { get; set; }

        public int MaxDepth
        {
            get
            {
                if (!_maxDepth.HasValue)
                {
                    // Kept after the first read, so read it only after the sections are loaded; an
                    // empty list gives 0.
                    _maxDepth = Sections.Select(s => s.Depth).DefaultIfEmpty().Max();
                }

                return _maxDepth.Value;
            }
        }

        public string Name
        {
            get
            {
                // For each index the part is the element description, else the model description,
                // else "Unknown Implement" for an implement configuration, else "Unknown Machine".
                // Example: "Tractor" and an element with no description whose model is "Planter"
                // give "Tractor-Planter".
                if (_name == null)
                {
                    List<string> parts = new List<string>();
                    for (int i = 0; i < DeviceElementConfigurations.Count; i++)
                    {
                        DeviceElementConfiguration deviceElementConfiguration = DeviceElementConfigurations[i];

                        if (DeviceElements[i] != null)
                        {
                            if (DeviceElements[i].Description.IsNotNullOrEmpty())
                            {
                                parts.Add(DeviceElements[i].Description);
                            }
                            else if (DeviceModels[i] != null && DeviceModels[i].Description.IsNotNullOrEmpty())
                            {
                                parts.Add(DeviceModels[i].Description);
                            }
                            else if (deviceElementConfiguration != null && deviceElementConfiguration is ImplementConfiguration)
                            {
                                parts.Add("Unknown Implement");
                            }
                            else
                            {
                                parts.Add("Unknown Machine");
                            }
                        }
                        else if (deviceElementConfiguration != null && deviceElementConfiguration is ImplementConfiguration)
                        {
                            parts.Add("Unknown Implement");
                        }
                        else
                        {
                            parts.Add("Unknown Machine");
                        }
                    }

                    for (int i = 0; i < parts.Count; i++)
                    {
                        string part = parts[i];
                        // A part equal to either exact string is replaced by the serial number of
                        // the first device element, whatever its own index.
                        if (part == "Whistler" || part == "Einstein")
                        {
                            parts[i] = SerialNumber;
                        }
                    }

                    _name = string.Join("-", parts);
                }

                return _name;
            }
            set { _name = value; }
        }

        public string SerialNumber
        {
            get
            {
                // Null when there are no device elements or the first is a null placeholder.
                if (DeviceElements.Count > 0 && DeviceElements[0] != null)
                {
                    return DeviceElements[0].SerialNumber;
                }

                return null;
            }
        }

        internal List<ADAPTSection> Sections { get; set; }

        internal List<Product> Products { get; set; }

        /// <summary>Whether a section's width was reckoned from the data rather than given.</summary>
        public bool WidthsAreDerived { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Uses the first section that has distance data and returns meters. Returns null when no
        /// section has it or the record's value isn't numeric.
        /// </summary>
        public double? GetDistance(SpatialRecord record)
        {
            NumericRepresentationValue numericValue = null;
            // Find any section that has distance data
            ADAPTSection section = Sections.FirstOrDefault(s => s.DistanceData != null);
            if (section != null)
            {
                // Get the value from the section
                numericValue = record.GetMeterValue(section.DistanceData) as NumericRepresentationValue;
                if (numericValue != null)
                {
                    // Worked out once, so every later record is assumed to use the unit of the
                    // first one read.
                    if (_distanceConversion == 0)
                    {
                        // Load one time, DD will only have one unit of measure
                        _distanceConversion = mpnUOMConverter.ConvertUnits(1, numericValue.Value.UnitOfMeasure.Code,
                            mpnUnits.M);
                    }

                    return numericValue.Value.Value * _distanceConversion;
                }
            }

            return null;
        }

        /// <summary>
        /// Returned as recorded, with no unit conversion; null without heading data or a numeric
        /// value.
        /// </summary>
        public double? GetHeading(SpatialRecord record)
        {
            NumericRepresentationValue numericValue = null;
            // Find any section that has heading data
            ADAPTSection section = Sections.FirstOrDefault(s => s.HeadingData != null);
            if (section != null && section.HeadingData != null)
            {
                // Get the value from the section
                numericValue = record.GetMeterValue(section.HeadingData) as NumericRepresentationValue;
                if (numericValue != null)
                {
                    return numericValue.Value.Value;
                }
            }

            return null;
        }

        public double GetEngagedWidth(SpatialRecord record)
        {
            double retVal = 0;
            // Walks from the deepest level up to 0 and sums only the first level where any section
            // has engaged data. Example: MaxDepth 2, none at depth 2, some at depth 1 gives the
            // sum of the depth-1 widths. Returns 0 when no level has engaged data.
            for (int depth = MaxDepth; depth >= 0; depth--)
            {
                if (Sections.Where(s => s.Depth == depth).Any(s => s.EngagedData != null))
                {
                    foreach (ADAPTSection section in Sections.Where(s => s.Depth == depth))
                    {
                        retVal += section.GetEngagedWidth(record);
                    }

                    // break out of the depth loop since we found the highest level that's engaged
                    break;
                }
            }

            return retVal;
        }

        /// <summary>Centimeters traveled to the record: the distance the sections log, else null.</summary>
        public virtual double? GetDistance(SpatialRecord record, double rawDuration)
        {
            double? meters = GetDistance(record);
            // Example: 12.5 m gives 1250 cm.
            return meters.HasValue ? meters.Value * 100 : (double?)null;
        }

        /// <summary>Whether the section was working at the record: by its own recording status, else by its sections' when
        /// <paramref name="evaluateChildren"/>; without a status, not.</summary>
        public virtual bool GetIsEngaged(ADAPTSection section, SpatialRecord record, bool evaluateChildren = true)
        {
            if (section.EngagedData != null)
            {
                return section.GetIsEngaged(record);
            }
            // Recursive, so any descendant with a status can make the section count as engaged.
            // False when evaluateChildren is false or there are no children.
            return evaluateChildren && section.ChildSections.Any(child => GetIsEngaged(child, record, true));
        }

        /// <summary>Meters of the section working at the record: by its own recording status, else the sum of its sections'.</summary>
        public virtual double GetEngagedWidth(ADAPTSection section, SpatialRecord record, double distanceCM, double durationSec)
        {
            if (section.EngagedData != null)
            {
                return section.GetEngagedWidth(record);
            }
            // Recursive sum; distanceCM and durationSec are only passed down. Example: a parent
            // without status over children of 3 m and 0 m gives 3 m.
            return section.ChildSections.Sum(child => GetEngagedWidth(child, record, distanceCM, durationSec));
        }

        /// <summary>Whether the working data belongs on the section rather than on a section above it.</summary>
        protected static bool IncludeDataOnSection(WorkingData workingData, ADAPTSection section)
        {
            // Delegates to the factory's rule, so sections and subclasses share one test.
            return ADAPTResourceFactory.IncludeDataOnSection(workingData, section);
        }

        #endregion

        #endregion
    }
}
