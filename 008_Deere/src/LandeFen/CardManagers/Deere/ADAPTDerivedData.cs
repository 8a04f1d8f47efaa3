using System;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>
    /// A value a section's data give by reckoning rather than logging: a flow from a mass logged per record or per area,
    /// or a moisture taken from another column or fixed for the whole operation.
    /// </summary>
    public class ADAPTDerivedData
    {
        #region Classes

        public enum DerivationType
        {
            /// <summary>The source is an amount logged per record: the flow is the amount over the record's duration.</summary>
            Timed,
            /// <summary>The source is an amount per area: the flow is the amount times the area covered, over the record's duration.</summary>
            Area,
            /// <summary>The source is the moisture the wet flow is corrected by: the value is the source's.</summary>
            CorrectForMoisture,
            /// <summary>The value is fixed for the operation (a moisture from the summary) wherever the source logged.</summary>
            Fixed,
            /// <summary>The ISO spelling of <see cref="Timed"/>: the logged amount is the flow multiplied by the duration.</summary>
            Multiply = Timed,
            /// <summary>The ISO spelling of <see cref="Area"/>: the logged amount is the flow divided by the area covered.</summary>
            Divide = Area,
        }

        #endregion

        #region Constructor

        public ADAPTDerivedData(string name, NumericWorkingData source, DerivationType derivationType, string classification)
        {
            Name = name;
            Source = source;
            Derivation = derivationType;
            Classification = classification;
            mpnUnits sourceUnit = mpnUOM.GetUnit(source.UnitOfMeasure?.Code);
            switch (derivationType)
            {
                case DerivationType.Timed:
                    Unit = mpnUOMConverter.CreateCompositeUnit(sourceUnit, mpnUnits.Time);
                    break;
                case DerivationType.Area:
                    Unit = mpnUOMConverter.CreateCompositeUnit(mpnUOM.GetUOM(sourceUnit).Numerator, mpnUnits.Time);
                    break;
                default:
                    Unit = sourceUnit;
                    break;
            }
        }

        public ADAPTDerivedData(string name, NumericWorkingData source, NumericValue fixedValue, mpnUnits unit, string classification)
        {
            Name = name;
            Source = source;
            Derivation = DerivationType.Fixed;
            FixedValue = fixedValue;
            Unit = unit;
            Classification = classification;
        }

        #endregion

        #region Public Properties

        public string Name { get; private set; }
        /// <summary>The working data the value is reckoned from.</summary>
        public NumericWorkingData Source { get; private set; }
        public DerivationType Derivation { get; private set; }
        /// <summary>The sensor classification of the value (GrainFlow, Moisture).</summary>
        public string Classification { get; private set; }
        public NumericValue FixedValue { get; private set; }
        /// <summary>The unit of the value.</summary>
        public mpnUnits Unit { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>The value at the record, in <see cref="Unit"/>; null where the source logged nothing or the record has no duration.</summary>
        /// <param name="widthCM">Centimeters of the section's width.</param>
        /// <param name="distanceCM">Centimeters traveled to the record.</param>
        /// <param name="durationSec">Seconds of the record.</param>
        public double? GetValue(SpatialRecord record, double widthCM, double distanceCM, double durationSec)
        {
            var source = record.GetMeterValue(Source) as NumericRepresentationValue;
            if (source?.Value == null)
            {
                return null;
            }
            switch (Derivation)
            {
                case DerivationType.Timed:
                    return durationSec > 0 ? source.Value.Value / durationSec : (double?)null;
                case DerivationType.Area:
                    if (durationSec <= 0)
                    {
                        return null;
                    }
                    mpnUOM perArea = mpnUOM.GetUOM(mpnUOM.GetUnit(source.Value.UnitOfMeasure?.Code));
                    double area = mpnUOMConverter.ConvertUnits(widthCM * distanceCM, mpnUnits.SquareCentimeters, perArea.Denominator);
                    return source.Value.Value * area / durationSec;
                case DerivationType.Fixed:
                    return mpnUOMConverter.ConvertUnits(FixedValue.Value, mpnUOM.GetUnit(FixedValue.UnitOfMeasure?.Code), Unit);
                default:
                    return source.Value.Value;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        #endregion
    }
}
