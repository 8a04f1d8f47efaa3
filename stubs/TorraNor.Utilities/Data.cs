// Stand-in for the LandeFen host: TorraNor.Utilities.Data, resource enumerations and running statistics.
namespace TorraNor.Utilities.Data
{
    public enum mpnSensorType
    {
        SeparatorLoad,
        Volume,
        AppliedRate,
    }

    public enum mpnProductType
    {
        Grain,
        Crop,
        Yield,
        Seed,
        Fertilizer,
        Unspecified,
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
    }

    /// <summary>Running sum and area-weighted average of a logged value.</summary>
    public class mpnStats
    {
        private double _weightedSum;

        public double Sum { get; private set; }
        public double Weight { get; private set; }
        public double WeightedAverage => Weight > 0 ? _weightedSum / Weight : 0d;

        public void Increment(double value, double weight)
        {
            Sum += value;
            Weight += weight;
            _weightedSum += value * weight;
        }
    }
}
