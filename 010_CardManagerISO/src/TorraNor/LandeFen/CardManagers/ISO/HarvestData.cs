/*
 * Holds one site's parsed readings; a null nullable property means the site lacked that reading,
 * and ReadHarvestDetails then keeps the previous value.
 */
namespace TorraNor.LandeFen.CardManagers.ISO
{
  public class HarvestData
  {
    public HarvestData()
    {
    }
    public double? Flow { get; set; }
    public double? Moisture { get; set; }

    public double AverageMoisture { get; set; }
    public double AverageFlow { get; set; }
    public double AverageYield { get; set; }
    public double TotalHarvest { get; set; }

    public bool? InWork { get; set; }
    public double? Width { get; set; }
    public double? Speed { get; set; }
    public double? LengthOfCut { get; set; }

  }
}
