// Stand-in for the LandeFen host: TorraNor.Utilities.COM.mpnObjectManager, which creates COM objects by ProgID.
using System;

namespace TorraNor.Utilities.COM
{
    public static class mpnObjectManager
    {
        /// <summary>A new object of the COM server registered under the ProgID, or null where none is registered (as here, off Windows).</summary>
        public static object CreateObject(string progID)
        {
#pragma warning disable CA1416 // the ProgID gives null off Windows
            Type type = Type.GetTypeFromProgID(progID);
#pragma warning restore CA1416
            return type == null ? null : Activator.CreateInstance(type);
        }
    }
}
