// Stand-in for the LandeFen host: TorraNor.GIS.Data, the selection of attributes, continued: clearing it before selecting the ones to take.
using System.Linq;

namespace TorraNor.GIS.Data
{
    public partial class mpnGISFeatureAttributes
    {
        /// <summary>Clears the selection of attributes, so that the attributes then selected are the ones taken (<see cref="PopSelected"/> clears it again).</summary>
        public void PushAndClearSelected()
        {
            foreach (mpnGISFeatureAttribute attribute in this.Where(a => a.Selected))
                attribute.Selected = false;
        }
    }
}
