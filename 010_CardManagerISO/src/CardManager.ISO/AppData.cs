/*
 * Carries one site's engaged area back to ReadApplicationDetails.
 */
namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class AppData
    {
        public double EngagedArea { get; set; }
    }
}
