/*
 * Extends the base ADAPT card file with a task data path and task identifier, and refines how each
 * sensor reading is converted. The base reading comes first. When the ADAPT value is stored as a
 * count but its user-provided unit differs, the value is shifted and scaled into that unit. The
 * sensor's unit may also be rewritten, which changes the shared sensor state for later reads.
 */
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using System.Collections.Generic;

namespace TorraNor.LandeFen.CardManagers.ISO.ADAPT
{
    public class ISOCardFile : CardManager.ADAPTCardFile
    {
        public ISOCardFile(string key, string fullPath, LoggedData data, AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel model, ADAPTResourceFactory resourceFactory, string taskDataFilePath, string taskIdentifier)
           : base(key, fullPath, fullPath, data, model, resourceFactory, false)
        {
            TaskDataFilePath = taskDataFilePath;
            TaskIdentifier = taskIdentifier;

        }

        public string TaskDataFilePath { get; private set; }
        public string TaskIdentifier { get; private set; }

        /// <summary>
        /// Allow the source file to override how the dataValue is parsed.
        /// </summary>
        protected override (double dataValue, string uom) ReadDataValue(SpatialRecord record, mpnSensorValueRow sensorValue, double widthCM, double rawDistanceCM, double rawDuration, mpnStats rawDurationStats, List<AgGateway.ADAPT.ApplicationDataModel.LoggedData.CalibrationFactor> calibrationFactors)
        {
            // The base result is the default answer, returned unchanged unless the count rule
            // below applies.
            var (dataValue, uom) = base.ReadDataValue(record, sensorValue, widthCM, rawDistanceCM, rawDuration, rawDurationStats, calibrationFactors);

            var returnValue = dataValue;
            var returnUOM = uom;

            var (value_wd, value, derivedValue) = ReadADAPTValue(sensorValue, record);
            // The cast to object makes this a reference null check that bypasses any overloaded
            // equality operator.
            if ((object)value != null && value.Value.UnitOfMeasure.Code == "count" && value.UserProvidedUnitOfMeasure.Code != "count")
            {
                // The offset is added before scaling: a raw 10 with offset 2 and scale 0.5 gives
                // (10 + 2) * 0.5 = 6.
                returnValue = (returnValue + value.UserProvidedUnitOfMeasure.Offset) * value.UserProvidedUnitOfMeasure.Scale;
                var currentUOM = mpnUOM.GetUOM(sensorValue.SensorUse.Unit);
                // If the sensor unit already has a dimension, the value is scaled but the unit is
                // left as it was.
                if (currentUOM.Numerator == mpnUnits.dimensionless)
                {
                    var uom1 = mpnUOM.GetUOM(value.UserProvidedUnitOfMeasure.Code);
                    if (uom1.Unit != mpnUnits.Undefined)
                    {
                        // A user unit with its own denominator is used whole. Otherwise its
                        // numerator is paired with the sensor unit's existing denominator.
                        if (uom1.Denominator != mpnUnits.Undefined)
                            returnUOM = ((int)uom1.Unit).ToString();
                        else
                            returnUOM = ((int)mpnUOM.GetUOM(uom1.Unit, mpnUOM.GetUOM(sensorValue.SensorUse.Unit).Denominator).Unit).ToString();

                        // This writes back into the sensor row, so later readings of this sensor
                        // start from the new unit.
                        sensorValue.SensorUse.Unit = returnUOM;
                    }
                }
            }
            return (returnValue, returnUOM);
        }



    }
}
