/*
 * Extends the ADAPT card file for ISOXML task data by keeping the task data path, task identifier
 * and implementation, rescaling sensor values whose ADAPT unit is a raw count, and filling in a
 * crop name for Claas data. ReadDataValue lets the base class read the value first and only
 * adjusts that result. PatchCropName depends on Implementation being set beforehand, because the
 * constructor leaves it at its default.
 */
using TorraNor.LandeFen.CardManager;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class ISOCardFile : ADAPTCardFile
    {
        public ISOCardFile(string key, string fullPath, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory,
            string taskDataFilePath, string taskIdentifier, ADAPTCardReader reader) 
            : base(key, fullPath, fullPath, data, model, resourceFactory, reader, false)
        {
            TaskDataFilePath = taskDataFilePath;
            TaskIdentifier = taskIdentifier;
        }

        public string TaskDataFilePath { get; private set; }

        public string TaskIdentifier { get; private set; }

        public ISOImplementation Implementation { get;  set; }

        protected override (double? Value, string UnitCode) ReadDataValue(SpatialRecord record,
            mpnSensorValueRow sensorValue,
            double widthCM, double rawDistanceCM, double rawDuration,
            List<CalibrationFactor> calibrationFactors)
        {
            (var value, var uom) = base.ReadDataValue(record, sensorValue, widthCM, rawDistanceCM, rawDuration, calibrationFactors);

            if (value.HasValue)
            {
                (_, var adaptValue, _) = ReadADAPTValue(sensorValue, record);
                // Only a value logged as a raw count whose user-provided unit is something other
                // than count gets rescaled; for example, raw 100 with offset 0 and scale 0.5
                // becomes 50.
                if (adaptValue != null && adaptValue.Value.UnitOfMeasure.Code == "count" && adaptValue.UserProvidedUnitOfMeasure.Code != "count")
                {
                    value = (value.Value + adaptValue.UserProvidedUnitOfMeasure.Offset) * adaptValue.UserProvidedUnitOfMeasure.Scale;

                    // When the sensor's unit has ounces as its numerator, the unit code is
                    // replaced: a user unit that already has a denominator is used whole,
                    // otherwise its unit is paired with the sensor unit's denominator.
                    if (mpnUOM.GetUOM(sensorValue.SensorUse.Unit).Numerator == mpnUnits.Ounce)
                    {
                        var uomu = mpnUOM.GetUOM(adaptValue.UserProvidedUnitOfMeasure.Code);
                        if (uomu.Unit != mpnUnits.Unknown)
                        {
                            if (uomu.Denominator != mpnUnits.Unknown)
                                uom = ((int)uomu.Unit).ToString();
                            else
                                uom = ((int)mpnUOM.GetUOM(uomu.Unit, mpnUOM.GetUOM(sensorValue.SensorUse.Unit).Denominator).Unit).ToString();
                            // Writes the new unit back onto the sensor-use row, so later reads
                            // through that row see the converted unit.
                            sensorValue.SensorUse.Unit = uom;
                        }
                    }
                }
            }

            return (value, uom);
        }

        protected override void PatchCropName(OperationData operation)
        {
            //add in CLAAS crop codes
            if (Implementation == ISOImplementation.Claas)
            {
                // A crop is only replaced while it is still NA, and only for codes 34 and 52; any
                // other code leaves it as NA.
                if (Crop.Equals("NA"))
                {
                    var cropData = GetClaasCropWorkingData(operation);
                    if (cropData != null)
                    {
                        // Takes the first spatial record that has a value for the crop working
                        // data; if no record has one, the crop stays unchanged.
                        var spatialRecord = operation.GetSpatialRecords().FirstOrDefault(s => s.GetMeterValue(cropData) != null);
                        if (spatialRecord == null)
                            return;
                        var rep = (NumericRepresentationValue)(object)spatialRecord.GetMeterValue(cropData);
                        var cropCode = (int)rep.Value.Value;
                        if (cropCode == 34)
                        {
                            Crop = "Alfalfa";
                        }
                        else if (cropCode == 52)
                        {
                            Crop = "Corn";
                        }
                    }
                }
            }
        }

        private static WorkingData GetClaasCropWorkingData(OperationData operation)
        {
            WorkingData cropWD = null;
            // Scans device element depths from 0 up to MaxDepth inclusive and returns the first
            // working data whose representation code is E104, or null when none matches.
            for (int i = 0; i <= operation.MaxDepth; i++)
            {
                foreach (DeviceElementUse deviceElementUse in operation.GetDeviceElementUses(i))
                {
                    cropWD = deviceElementUse.GetWorkingDatas().FirstOrDefault(w => w.Representation.Code == "E104");
                    if (cropWD != null)
                        return cropWD;
                }
            }
            return null;
        }
    }
}
