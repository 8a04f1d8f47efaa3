// Stand-in for the LandeFen host: TorraNor.FieldOps, continued: the card keys of a field op's task, an op region's notes and
// patches, a section's master component use, and the patch flags.
using System;
using System.Linq;
using TorraNor.FieldOps.Patches;

namespace TorraNor.FieldOps
{
    public partial class mpnFieldOpRow
    {
        /// <summary>The card's key of the task the field op was logged for, or null.</summary>
        public Guid? TaskXRef { get; set; }
    }

    public partial class mpnOpRegionRow
    {
        /// <summary>The operator's notes (a comment the monitor logged).</summary>
        public string Notes { get; set; }
        /// <summary>The repairs the program is to make to the region.</summary>
        public mpnOpRegionPatches.PatchIDs Patch { get; set; }
    }

    public partial class mpnComponentUseRow
    {
        /// <summary>The use of the component on the machine itself that this one (a section) is part of; itself for such a component.</summary>
        public mpnComponentUseRow MasterComponentUse
        {
            get
            {
                if (Parent != null)
                    return Parent.MasterComponentUse;
                object parent = (Resource as TorraNor.LandeFen.CardManager.mpnCardComponent)?.Parent;
                mpnComponentUseRow parentUse = parent is TorraNor.LandeFen.CardManager.mpnCardComponent ? OpRegion?.ComponentUses.FirstOrDefault(u => u.Resource == parent) : null;
                return parentUse?.MasterComponentUse ?? this;
            }
        }
    }
}

namespace TorraNor.FieldOps.Patches
{
    public static class mpnOpRegionPatches
    {
        /// <summary>The repairs of an op region.</summary>
        [Flags]
        public enum PatchIDs
        {
            None = 0,
            /// <summary>Take the crop from the crop key (CropXRef).</summary>
            CropXRef = 1,
        }
    }
}

namespace TorraNor.FieldOps
{
    using TorraNor.FieldOps.Enumerations;

    public partial class mpnFieldOpTask
    {
        /// <summary>A completed application of that FCD whose kind of work its data tell later.</summary>
        public mpnFieldOpTask(mpnFCD fcd)
            : this(fcd, mpnTaskState.Completed, mpnTaskCategory.Application, mpnTask.General)
        {
        }
    }
}
