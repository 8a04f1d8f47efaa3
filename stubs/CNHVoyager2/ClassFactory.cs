// Stand-in for the CNH Voyager 2 SDK (CNHVoyager2 COM interop): the licensed class factory and the SUID generator. The SDK is licensed: CreateInstanceLic refuses every key, so nothing of the SDK's card model is ever created here.
using System;
using System.Runtime.InteropServices;

namespace CNHVoyager2
{
    public static class CNHV2ClassFactory
    {
        /// <summary>CLASS_E_NOTLICENSED, what a COM class factory answers for a licence key it does not accept.</summary>
        public const int CLASS_E_NOTLICENSED = unchecked((int)0x80040112);

        /// <summary>Would create an SDK object under a licence key; the stand-in holds no licence to grant, so it refuses every key.</summary>
        public static void CreateInstanceLic<T>(string licenseKey, out T instance) where T : class
        {
            throw Refusal(typeof(T));
        }

        /// <summary>The older interop's form of the same call.</summary>
        public static void CreateInstanceLic(string licenseKey, ref ICNHV2SetupCard instance)
        {
            throw Refusal(typeof(ICNHV2SetupCard));
        }

        private static COMException Refusal(Type type)
        {
            return new COMException($"CNH Voyager 2 SDK: the licence key was refused, {type.Name} is not licensed for use", CLASS_E_NOTLICENSED);
        }
    }

    /// <summary>Unique ids (SUIDs) of the SDK's objects.</summary>
    public static class V2_SUID
    {
        /// <summary>A new unique id: 32 hexadecimal digits.</summary>
        public static string GenerateSUID()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
