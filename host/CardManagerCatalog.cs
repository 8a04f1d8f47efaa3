using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.Host
{
    /// <summary>Finds the card managers by MEF in the built card manager assembly, as the program does.</summary>
    public static class CardManagerCatalog
    {
        public const string AssemblyFileName = "TorraNor.LandeFen.CardManagers.dll";

        public static List<mpnCardManager> Compose()
        {
            var catalog = new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, AssemblyFileName));
            var container = new CompositionContainer(catalog);
            return container.GetExportedValues<mpnCardManager>().OrderBy(m => m.Name).ToList();
        }

        /// <summary>The managers of that name, or all when no name is given.</summary>
        public static IEnumerable<mpnCardManager> Select(IEnumerable<mpnCardManager> managers, string name)
        {
            return managers.Where(m => string.IsNullOrEmpty(name) || string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
