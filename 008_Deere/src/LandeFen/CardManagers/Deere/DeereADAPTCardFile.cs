/*
 * Deere variant of the ADAPT card file: the constructor passes its arguments to the base class
 * with a fixed true flag, and the override adjusts each machine identifier from its device element
 * and returns the same object.
 */
using TorraNor.LandeFen.CardManager;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using System;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class DeereADAPTCardFile : ADAPTCardFile
    {
        public DeereADAPTCardFile(string key, string fileLocation, string cardLocation, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory, ADAPTCardReader reader)
            :base(key, fileLocation, cardLocation, data, model, resourceFactory, reader, true)
        {

        }

        protected override mpnCardMachineIdentifier PatchMachineIdentifier(mpnCardMachineIdentifier identifier, DeviceElement det, DeviceModel dvc)
        {
            // A name-typed identifier with no serial number takes the device element's non-blank
            // description as its serial.
            if (identifier.SerialNumber.IsNullOrWhiteSpace() && identifier.Type == mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Name &&
                det.Description.IsNotNullOrWhiteSpace())
            {
                identifier.SerialNumber = det.Description;
            }

            // This runs after the serial step, so for these two literal names the name becomes the
            // serial, which may have just come from the description.
            if (identifier.Name == "Whistler" || identifier.Name =="Einstein")
            {
                identifier.Name = identifier.SerialNumber;
            }
            return identifier;
        }
    }
}
