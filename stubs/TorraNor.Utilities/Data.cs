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
        As_Applied = AppliedRate,
        RX = TargetApplicationRate,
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
        Seeding = Seed,
        TankMix = Mix,
        Unknown = Unspecified,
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
        Unknown = Unspecified,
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

        public void Increment(double value, double weight)
        {
            Count++;
            Max = double.IsNaN(Max) ? value : System.Math.Max(Max, value);
            if (value != 0)
                MinNonZero = double.IsNaN(MinNonZero) ? value : System.Math.Min(MinNonZero, value);
            Sum += value;
            Weight += weight;
            _weightedSum += value * weight;
        }
    }
}
