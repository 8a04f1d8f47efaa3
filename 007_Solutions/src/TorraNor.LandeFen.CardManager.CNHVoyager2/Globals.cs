/*
 * Holds one shared instance with a crop table, and exposes the executing assembly's version and a
 * helper that replaces control characters in text before it is stored as a property or marker
 * label.
 */
using CNHVoyager2;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    internal class Globals
    {
        private static readonly Globals _globals = new Globals();

        private Globals()
        {
            Crops = new Crops();
        }

        public static Globals Instance
        {
            get { return _globals; }
        }

        public Crops Crops { get; set; }

        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Each character below 32 (the control range, including tab and newline) becomes '_', so
        /// "a\tb" becomes "a_b"; length is kept.
        /// </summary>
        public static string ReplaceBadCharacters(string source)
        {
            char[] arr = source.ToCharArray();

            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] < 32)
                {
                    arr[i] = '_';
                }

            }
            return new string(arr);
        }

        public static string LicenseKey
        {
            get
            {
                return "YOUR-LICENSE-KEY";
            }
        }

    }
}
