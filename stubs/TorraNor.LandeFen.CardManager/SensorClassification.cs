// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnSensorClassification, the classes of sensors a card read may be limited to.
namespace TorraNor.LandeFen.CardManager
{
    public static class mpnSensorClassification
    {
        /// <summary>The sensors a read takes: all, unless the card options say otherwise.</summary>
        public enum SensorClassificationType
        {
            All,
        }
    }
}
