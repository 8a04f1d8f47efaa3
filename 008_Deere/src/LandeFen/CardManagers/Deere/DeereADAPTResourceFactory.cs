using System.Linq;
using TorraNor.LandeFen.CardManager;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>The ADAPT resource factory of the Deere displays: an operation's implement is a <see cref="DeereADAPTImplement"/>,
    /// made of the operation's equipment configurations, with the sections and their data of the operation.</summary>
    public class DeereADAPTResourceFactory : ADAPTResourceFactory
    {
        public override ADAPTImplement GetADAPTImplement(ApplicationDataModel model, ADAPTCardFile cardFile, LoggedData loggedData, OperationData operation)
        {
            // Only the catalog configurations the operation refers to are taken, in catalog order
            // rather than the operation's.
            var equipment = new EquipmentConfigurationGroup
            {
                EquipmentConfigurations = model.Catalog.EquipmentConfigurations.Where(e => operation.EquipmentConfigurationIds.Contains(e.Id.ReferenceId)).ToList()
            };
            // The implement is named after the card file's implement, and its machine data is
            // loaded once it is built.
            var implement = new DeereADAPTImplement(equipment, model.Catalog, cardFile.ImplementName);
            LoadMachineData(implement, operation, model.Catalog);
            return implement;
        }
    }
}
