// Stand-in for the LandeFen host: TorraNor.FieldOps.Patches, repairs of op regions as drivers export them.
using System.Linq;

namespace TorraNor.FieldOps.Patches
{
    public static class mpnMissingSlaveSensorPatch
    {
        /// <summary>Gives each part of a component (each section of an implement) the sensors of its parent that it lacks, as slaves
        /// of the parent's sensor, so that the parent's values are shown for each part.</summary>
        public static void AddSlaveSensorsIfMissing(mpnOpRegionRow opRegion)
        {
            foreach (mpnComponentUseRow child in opRegion.ComponentUses.Where(c => c.Parent != null).ToList())
            {
                foreach (mpnSensorUseRow master in child.Parent.GetSensorUses().Where(s => s.MasterUse == null))
                {
                    if (child.GetSensorUses().Any(s => s.Classification == master.Classification))
                        continue;
                    mpnSensorUseRow slave = opRegion.SensorUses.Add();
                    slave.Name = master.Name;
                    slave.Classification = master.Classification;
                    slave.Unit = master.Unit;
                    slave.Resource = master.Resource;
                    slave.ComponentUse = child;
                    slave.MasterUse = master;
                }
            }
        }
    }
}
