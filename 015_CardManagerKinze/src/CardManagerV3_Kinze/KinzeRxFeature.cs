/*
 * Pairs a GIS feature with the target rate prescribed for it.
 */
using TorraNor.GIS.Data;

namespace TorraNor.LandeFen.CardManagers.Kinze
{
    public class KinzeRxFeature
    {
        public double TargetRate { get; set; }
        
        public mpnGISFeature Feature { get; set;}
    }
}
