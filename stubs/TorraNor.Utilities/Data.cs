// Stand-in for the LandeFen host: TorraNor.Utilities.Data, resource enumerations and running statistics.
namespace TorraNor.Utilities.Data
{
    public enum mpnSourceModes
    {
        Constant,
        Active,
    }

    public enum mpnSensorType
    {
        SeparatorLoad,
        Volume,
    }

    public enum mpnProductType
    {
        Grain,
        Crop,
    }

    public enum mpnProductForm
    {
        Dry,
        Solid,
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
