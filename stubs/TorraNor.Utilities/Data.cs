// Stand-in for the LandeFen host: TorraNor.Utilities.Data, resource enumerations and running statistics.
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
    }

    /// <summary>Running sum and area-weighted average of a logged value.</summary>
    public class mpnStats
    {
        private double _weightedSum;

        public double Sum { get; private set; }
        public double Weight { get; private set; }
        public double WeightedAverage => Weight > 0 ? _weightedSum / Weight : 0d;

        /// <summary>Adds the values counted in other statistics.</summary>
        public void Increment(mpnStats other)
        {
            Sum += other.Sum;
            Weight += other.Weight;
            _weightedSum += other._weightedSum;
        }

        public void Increment(double value, double weight)
        {
            Sum += value;
            Weight += weight;
            _weightedSum += value * weight;
        }
    }
}
