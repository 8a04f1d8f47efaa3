/*
 * Pairs a machine width with its factor for converting to centimeters.
 */
namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class WidthData
    {
        public double MachineWidth { get; set; }
        public double WidthFactorToCM { get; set; }
    }
}
