// Stand-in for the AgGateway ADAPT plugins (not served here): ADMPlugin, ISOv4Plugin (with its extension methods),
// ClimateADAPT (with its setup constants), Precision Planting's 2020 plugin and the PluginManager's PluginFactory.
// Each plugin reads the plain JSON form (PlainModel.cs) from the files of its card kind (found as the host's card readers find
// files, mpnCardReader.EnumerateValidFiles); it answers IsDataCardSupported and Import from what those files hold.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using AgGateway.ADAPT.PlainForm;
using AdmModel = AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel;
using mpnCardReader = TorraNor.LandeFen.CardManager.mpnCardReader;

namespace AgGateway.ADAPT.PlainForm
{
    /// <summary>A plugin of the plain form: the files of its card kind under a folder, each read into a model.</summary>
    public abstract class PlainFormPlugin : IPlugin
    {
        public abstract string Name { get; }

        public virtual void Initialize(string args = null)
        {
        }

        /// <summary>The files of this card kind under the folder.</summary>
        protected abstract IEnumerable<string> FindModelFiles(string path);

        public bool IsDataCardSupported(string path, Properties properties = null)
        {
            return FindModelFiles(path).Any(PlainModel.IsPlainModel);
        }

        public IList<AdmModel> Import(string path, Properties properties = null)
        {
            return FindModelFiles(path).Where(PlainModel.IsPlainModel).Select(file => Complete(PlainModel.Read(file), file)).ToList();
        }

        /// <summary>Sets what the plugin tells of the file it read.</summary>
        protected virtual AdmModel Complete(AdmModel model, string file)
        {
            return model;
        }
    }
}

namespace AgGateway.ADAPT.ADMPlugin
{
    /// <summary>Reads the ADAPT files of a card: here, each *.json of the plain form in a folder named "adm" at or below the folder.</summary>
    public class Plugin : PlainFormPlugin
    {
        public override string Name => "ADMPlugin";

        protected override IEnumerable<string> FindModelFiles(string path)
        {
            IEnumerable<string> folders = mpnCardReader.EnumerateValidDirectories(path, "adm", SearchOption.AllDirectories);
            if (Directory.Exists(path) && string.Equals(Path.GetFileName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)), "adm", StringComparison.OrdinalIgnoreCase))
                folders = folders.Prepend(path);
            return folders.SelectMany(f => mpnCardReader.EnumerateValidFiles(f, "*.json", SearchOption.TopDirectoryOnly)).ToList();
        }
    }
}

namespace AgGateway.ADAPT.ISOv4Plugin
{
    /// <summary>Reads an ISO 11783-10 TaskData folder: here, the plain form in TASKDATA.json beside its TASKDATA.XML. The catalog's
    /// description is the path of the TASKDATA.XML, as the plugin gives it.</summary>
    public class Plugin : PlainFormPlugin
    {
        private const string PlainFormFileName = "TASKDATA.json";

        public override string Name => "ISO v4 Plugin";

        protected override IEnumerable<string> FindModelFiles(string path)
        {
            return TaskDataFile(path) != null ? mpnCardReader.EnumerateValidFiles(path, PlainFormFileName, SearchOption.TopDirectoryOnly) : Enumerable.Empty<string>();
        }

        protected override AdmModel Complete(AdmModel model, string file)
        {
            model.Catalog.Description = TaskDataFile(Path.GetDirectoryName(file));
            return model;
        }

        private static string TaskDataFile(string folder)
        {
            return mpnCardReader.EnumerateValidFiles(folder, "TASKDATA.XML", SearchOption.TopDirectoryOnly).FirstOrDefault();
        }
    }
}

namespace AgGateway.ADAPT.ISOv4Plugin.ExtensionMethods
{
    public static class ExtensionMethods
    {
        // Meters per unit of the length units an ISO card gives offsets and widths in.
        private static readonly Dictionary<string, double> _lengths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "m", 1d }, { "cm", 0.01 }, { "mm", 0.001 }, { "in", 0.0254 }, { "inch", 0.0254 }, { "ft", 0.3048 },
        };

        /// <summary>The value in the unit given; null when it has no value or cannot be converted.</summary>
        public static double? AsConvertedDouble(this NumericRepresentationValue value, string targetUnitCode)
        {
            if (value?.Value == null)
                return null;
            string source = value.Value.UnitOfMeasure?.Code;
            if (string.Equals(source, targetUnitCode, StringComparison.OrdinalIgnoreCase))
                return value.Value.Value;
            // Only the length units in the table convert here, through meters per unit: 2 "ft" to
            // "in" gives 2 × 0.3048 / 0.0254 = 24. Any other pair of differing units gives null in
            // this stub, whereas the plugin converts other kinds of units as well.
            if (source != null && _lengths.TryGetValue(source, out double from) && _lengths.TryGetValue(targetUnitCode, out double to))
                return value.Value.Value * from / to;
            return null;
        }

        /// <summary>The attribute's text, or null.</summary>
        public static string GetXmlAttribute(this XmlNode node, string name)
        {
            return node?.Attributes?[name]?.Value;
        }
    }
}

namespace ClimateADAPT
{
    /// <summary>Reads Climate FieldView cards: here, each *.dat at or below the folder that holds the plain form. A model's
    /// proprietary value of key 0 names the monitor that logged it ("DRIVE", or "20/20" for a Precision Planting one).</summary>
    public class ClimateADAPTPlugin : PlainFormPlugin
    {
        public override string Name => "ClimateADAPT";

        protected override IEnumerable<string> FindModelFiles(string path)
        {
            return mpnCardReader.EnumerateValidFiles(path, "*.dat", SearchOption.AllDirectories);
        }
    }
}

namespace ClimateADAPT.Setup.Domains
{
    public static class SetupConstants
    {
        /// <summary>The product types of a setup, numbered as the host's product categories (ImpnProduct.mpnProductType).</summary>
        public enum ProductType
        {
            Seed = 1,
        }
    }
}

namespace PrecisionPlanting.ADAPT._2020
{
    /// <summary>Reads Precision Planting 20|20 Gen 3 cards: here, each *.2020 at or below the folder that holds the plain form.
    /// Each logged data's description is the file it was read from, as the plugin gives it.</summary>
    public class Plugin : PlainFormPlugin
    {
        public override string Name => "Precision Planting 2020 Plugin";

        protected override IEnumerable<string> FindModelFiles(string path)
        {
            return mpnCardReader.EnumerateValidFiles(path, "*.2020", SearchOption.AllDirectories);
        }

        protected override AdmModel Complete(AdmModel model, string file)
        {
            foreach (var loggedData in model.Documents.LoggedData)
                loggedData.Description = file;
            return model;
        }
    }
}

namespace AgGateway.ADAPT.PluginManager
{
    /// <summary>Finds a plugin by name. The real factory loads the plugin assemblies in its folder; here the plugins are the
    /// stand-ins of this assembly, so the folder is only named.</summary>
    public class PluginFactory
    {
        private readonly string _pluginFolder;

        public PluginFactory(string pluginFolder)
        {
            _pluginFolder = pluginFolder;
        }

        public IPlugin GetPlugin(string pluginName)
        {
            foreach (Type type in typeof(PluginFactory).Assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var plugin = (IPlugin)Activator.CreateInstance(type);
                if (plugin.Name == pluginName)
                    return plugin;
            }
            throw new NotSupportedException($"No plugin '{pluginName}' in {_pluginFolder}");
        }
    }
}
