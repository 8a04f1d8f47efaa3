// Stand-in for the LandeFen host: TorraNor.Utilities.Data, resource enumerations and running statistics.
using System.Collections.Generic;

namespace TorraNor.Utilities.Data
{
    public enum mpnSensorType
    {
        SeparatorLoad,
        Volume,
        AppliedRate,
        PlantProductWeight,
        ApplicationRate,
        TargetApplicationRate,
        ControlRate,
        EngineCycle,
        Default,
        Double,
        Actual,
        Request,
        Class,
        /// <summary>A section's reported (actual) value.</summary>
        SectionReported,
        /// <summary>What a meter metered (a flow meter's reading).</summary>
        Metered,
        As_Applied = AppliedRate,
        RX = TargetApplicationRate,
        Sample = Actual,
        SectionCommanded = Request,
        Measured = Actual,
        Target = TargetApplicationRate,
        RateApplied = Actual,
        RateDesired = TargetApplicationRate,
        RateCommanded = ControlRate,
        Control = ControlRate,
        FlowValue = Actual,
    }

    public enum mpnProductType
    {
        Grain,
        Crop,
        Yield,
        Seed,
        Fertilizer,
        Unspecified,
        Tillage,
        Mix,
        GrainOrCrop,
        Solution,
        SprayMaterial,
        Bulk,
        Chemical,
        HarvestParentCrop,
        ChemicalWet,
        FertilizerWet,
        FertilizerDry,
        /// <summary>A product that changes how others work (an additive, a stabilizer).</summary>
        Indirect,
        Carrier,
        /// <summary>A product applied to the field, of no more exact type.</summary>
        Application,
        Seeding = Seed,
        TankMix = Mix,
        Unknown = Unspecified,
        None = Unspecified,
    }

    /// <summary>The product types a card reader tests for.</summary>
    public static class eProductType
    {
        public const mpnProductType Seed = mpnProductType.Seed;
    }

    public enum mpnProductForm
    {
        Dry,
        Solid,
        Red,
        Seed,
        Liquid,
        Lanvolio,
        Unspecified,
        Other,
        Liquids,
        DontCare,
        Wet,
        Volumetric,
        Mass,
        Bulk,
        Unknown = Unspecified,
        Powder = Solid,
        None = Unspecified,
        Undefined = Unspecified,
    }

    /// <summary>Running sum and area-weighted average of a logged value.</summary>
    public class mpnStats
    {
        private double _weightedSum;

        public double Sum { get; private set; }
        public double Weight { get; private set; }
        public double WeightedAverage => Weight > 0 ? _weightedSum / Weight : 0d;
        public int Count { get; private set; }
        public double Average => Count > 0 ? Sum / Count : 0d;
        public double Max { get; private set; } = double.NaN;
        public double Min { get; private set; } = double.NaN;
        public double MinNonZero { get; private set; } = double.NaN;

        public mpnStats()
        {
        }

        /// <summary>The statistics of the values, each of weight 1.</summary>
        public mpnStats(IEnumerable<double> values)
        {
            foreach (double value in values)
                Increment(value, 1d);
        }

        /// <summary>Adds the values counted in other statistics.</summary>
        public void Increment(mpnStats other)
        {
            Count += other.Count;
            Sum += other.Sum;
            Weight += other.Weight;
            _weightedSum += other._weightedSum;
        }

        /// <summary>Sum of the values times their weights.</summary>
        public double WeightedSum => _weightedSum;

        /// <summary>Adds a value of weight 1.</summary>
        public void Increment(double value)
        {
            Increment(value, 1d);
        }

        public void Increment(double value, double weight)
        {
            Count++;
            Max = double.IsNaN(Max) ? value : System.Math.Max(Max, value);
            Min = double.IsNaN(Min) ? value : System.Math.Min(Min, value);
            if (value != 0)
                MinNonZero = double.IsNaN(MinNonZero) ? value : System.Math.Min(MinNonZero, value);
            Sum += value;
            Weight += weight;
            _weightedSum += value * weight;
        }
    }
}
