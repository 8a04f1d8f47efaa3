// Stand-in for the LandeFen host: TorraNor.GIS.Data, the selection of attributes, continued: setting it aside and clearing it before selecting the ones to take, and
// putting it back after.
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.GIS.Data
{
    public partial class mpnGISFeatureAttributes
    {
        private readonly Stack<mpnGISFeatureAttribute[]> _pushedSelections = new Stack<mpnGISFeatureAttribute[]>();

        /// <summary>Sets the selection of attributes aside and clears it, so that the attributes then selected are the ones taken (<see cref="PopSelected"/> puts it back).</summary>
        public void PushAndClearSelected()
        {
            _pushedSelections.Push(this.Where(a => a.Selected).ToArray());
            ClearSelected();
        }

        /// <summary>Puts back the selection set aside last; with none set aside, clears the selection.</summary>
        public void PopSelected()
        {
            ClearSelected();
            if (_pushedSelections.Count > 0)
            {
                foreach (mpnGISFeatureAttribute attribute in _pushedSelections.Pop())
                    attribute.Selected = true;
            }
        }

        private void ClearSelected()
        {
            foreach (mpnGISFeatureAttribute attribute in this.Where(a => a.Selected))
                attribute.Selected = false;
        }
    }
}
