/*
 * Supplies the ADM-specific parts to the shared ADAPT reader. These are implements that derive
 * grain flow, and a rate-sensor list that extends the base codes with the two wet-mass codes that
 * the derivation reads.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using TorraNor.LandeFen.CardManager;
using System.Collections.Generic;

namespace TorraNor.LandeFen.CardManagers.AdaptADM
{
    public class AdaptADMResourceFactory : ADAPTResourceFactory
    {
        public override ADAPTImplement GetADAPTImplement(ApplicationDataModel model, ADAPTCardFile cardFile, LoggedData loggedData, OperationData operation)
        {
            return new AdaptADMImplement(model.Catalog, operation, cardFile.ImplementName);
        }

        public override List<string> GetRateSensorCodes()
        {
            List<string> codes = base.GetRateSensorCodes();

            codes.Add("vrYieldWetMass");
            codes.Add("vrYieldWetMassPerArea");

            return codes;
        }
    }
}
