/*
 * Builds an implement description from an ADAPT equipment configuration group by following catalog
 * references. The constructor resolves each configuration's first connector to its device element
 * configuration, device element and device model, and collects them in three parallel lists.
 * LoadReferenceWidthsAndOffsets then reads those lists to set the width and the source implement
 * and machine keys, and the given machine name becomes Name.
 */
using TorraNor.LandeFen.CardManager;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using System.Collections.Generic;
using TorraNor.Utilities.UOM;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class DeereADAPTImplement : ADAPTImplement
    {
        /// <summary>
        /// Filled only by the constructor, with one entry (possibly null) for each equipment
        /// configuration whose first connector was found, so index i here matches index i in the
        /// two lists below.
        /// </summary>
        internal List<DeviceElementConfiguration> EquipDeviceElementConfigurations { get; set; }
        internal List<DeviceElement> EquipDeviceElements { get; set; }
        internal List<DeviceModel> EquipDeviceModels { get; set; }
        public const string Engaged = "On";

        public DeereADAPTImplement(EquipmentConfigurationGroup equipConfigGroup, Catalog catalog, string machineName)
        {
            EquipDeviceElementConfigurations = new List<DeviceElementConfiguration>();
            EquipDeviceElements = new List<DeviceElement>();
            EquipDeviceModels = new List<DeviceModel>();
            
            foreach (EquipmentConfiguration equipConfig in equipConfigGroup.EquipmentConfigurations)
            {
                Connector con1;
                // A configuration whose Connector1Id matches no catalog connector is skipped and
                // adds nothing to any list.
                if ((con1 = catalog.Connectors.FirstOrDefault(c => c.Id.ReferenceId == equipConfig.Connector1Id)) != null)
                {
                    DeviceElementConfiguration elementConfig1 = catalog.DeviceElementConfigurations.FirstOrDefault(d => d.Id.ReferenceId == con1.DeviceElementConfigurationId);
                    // Nulls are appended at every break in the chain so that all three lists grow
                    // by one entry together. For example, a missing device element still adds null
                    // to both the element list and the model list.
                    EquipDeviceElementConfigurations.Add(elementConfig1);
                    if (elementConfig1 != null)
                    {
                        DeviceElement det = catalog.DeviceElements.FirstOrDefault(d => d.Id.ReferenceId == elementConfig1.DeviceElementId);
                        EquipDeviceElements.Add(det);
                        if (det != null)
                        {
                            DeviceModel dvc = catalog.DeviceModels.FirstOrDefault(d => d.Id.ReferenceId == det.DeviceModelId);
                            EquipDeviceModels.Add(dvc);
                        }
                        else
                        {
                            EquipDeviceModels.Add(null);
                        }
                    }
                    else
                    {
                        EquipDeviceElements.Add(null);
                        EquipDeviceModels.Add(null);
                    }
                }
            
            }

            // Must run after the loop, because it reads the configurations gathered above.
            LoadReferenceWidthsAndOffsets(catalog);

            Name = machineName;
        }

        internal void LoadReferenceWidthsAndOffsets(Catalog catalog)
        {
            // OfType skips the null entries, and only the first implement configuration is used if
            // there are several.
            ImplementConfiguration implementConfig = EquipDeviceElementConfigurations.OfType<ImplementConfiguration>().FirstOrDefault();
            if (implementConfig != null)
            {
                // PhysicalWidth takes precedence over Width. Either is converted into the
                // factory's offset unit, and if both are null, Width keeps its previous value.
                if (implementConfig.PhysicalWidth != null)
                {
                    Width = mpnUOMConverter.ConvertUnits(implementConfig.PhysicalWidth.Value.Value,
                                                         implementConfig.PhysicalWidth.Value.UnitOfMeasure.Code,
                                                         ADAPTResourceFactory.OffsetUnit.ToString());
                }
                else
                {
                    if (implementConfig.Width != null)
                    {
                        Width = mpnUOMConverter.ConvertUnits(implementConfig.Width.Value.Value,
                                                             implementConfig.Width.Value.UnitOfMeasure.Code,
                                                             ADAPTResourceFactory.OffsetUnit.ToString());
                    }
                }

                DeviceElement basedOn = catalog.DeviceElements.FirstOrDefault(det => det.Id.ReferenceId == implementConfig.DeviceElementId);
                SrcImplementKey = GetDeviceElementKey(basedOn);
            }

            // Handled independently of the implement branch, so a machine configuration sets
            // SrcMachineKey even when no implement configuration exists.
            MachineConfiguration machineConfig = EquipDeviceElementConfigurations.OfType<MachineConfiguration>().FirstOrDefault();
            if (machineConfig != null)
            {
                DeviceElement basedOn = catalog.DeviceElements.FirstOrDefault(det => det.Id.ReferenceId == machineConfig.DeviceElementId);
                SrcMachineKey = GetDeviceElementKey(basedOn);
            }
        }
    }
}
