/*
 * Holds one section's ID, width and lateral offset, all fixed at construction; the offset defaults
 * to zero.
 */
namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class Section
    {
        public int ID { get; }
        public double Width { get; }
        public double LateralOffset { get; }

        public Section(int id, double width, double lateralOffset = 0)
        {
            ID = id;
            Width = width;
            LateralOffset = lateralOffset;
        }
    }
}
