using TorraNor.FieldOps;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    /// <summary>The kinds of harvest an Insight harvest file holds, as field op task types.</summary>
    public enum avtHarvestTypes
    {
        /// <summary>A harvest whose crop the file does not tell.</summary>
        Unknown = (int)mpnFieldOpTaskTypes.Harvest,
    }
}
