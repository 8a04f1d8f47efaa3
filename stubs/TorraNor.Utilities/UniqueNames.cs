// Stand-in for the LandeFen host: TorraNor.Utilities.mpnUniqueNameFactory, which gives each name once.
using System;
using System.Collections.Generic;

namespace TorraNor.Utilities
{
    /// <summary>Names not given before: a name taken already gets "_2", "_3", ...; names are cut to the greatest length.</summary>
    public class mpnUniqueNameFactory
    {
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly int _maxLength;

        public mpnUniqueNameFactory(int maxLength)
        {
            _maxLength = maxLength;
        }

        public string GetUniqueName(string name)
        {
            string unique = Cut(name, "");
            for (int i = 2; !_names.Add(unique); i++)
                unique = Cut(name, "_" + i);
            return unique;
        }

        private string Cut(string name, string suffix)
        {
            return name.Substring(0, Math.Min(name.Length, Math.Max(0, _maxLength - suffix.Length))) + suffix;
        }
    }
}
