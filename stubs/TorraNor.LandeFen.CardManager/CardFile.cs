// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card files and their properties.
using System;
using System.Collections.Generic;
using System.IO;
using TorraNor.FieldOps.FCD;

namespace TorraNor.LandeFen.CardManager
{
    public class mpnCardFile
    {
        public const string TaskPropertyName = "Task";

        public static readonly DateTime UnixEpochDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private string _name;

        public mpnCardFile(string key, mpnCardReader reader)
        {
            Key = key;
            CardReader = reader;
        }

        public string Key { get; }
        public mpnCardReader CardReader { get; }
        public string FullPath { get; set; }
        public bool Selected { get; set; }
        public DateTime? Date { get; set; }
        public mpnCardFileProperties Properties { get; } = new mpnCardFileProperties();

        public string Name
        {
            get { return _name ?? Path.GetFileName(FullPath); }
            set { _name = value; }
        }

        public string Task
        {
            get { return Properties.Get(TaskPropertyName); }
            set { Properties.Set(TaskPropertyName, value); }
        }

        public string Season
        {
            get { return Properties.Get(mpnCardReader.SeasonPropertyName); }
            set { Properties.Set(mpnCardReader.SeasonPropertyName, value); }
        }

        /// <summary>The date to use when the file has none: when it was last written.</summary>
        public DateTime DefaultDate => File.Exists(FullPath) ? File.GetLastWriteTime(FullPath) : DateTime.MinValue;

        /// <summary>A new pass starts where the implement is engaged again.</summary>
        protected virtual void SetPass(mpnFCDSites.FCDSite site, bool engaged, mpnCardRegion region)
        {
            if (engaged && !region.LastEngaged)
                region.LastPass++;
            site.Pass = region.LastPass;
        }

        /// <summary>A site with no position is never mappable.</summary>
        protected void ResetFCDMappableState(mpnFCDSites fcd)
        {
            foreach (mpnFCDSites.FCDSite site in fcd)
                site.Mappable = site.Mappable && (site.Latitude != 0 || site.Longitude != 0);
        }
    }

    public class mpnCardFileProperties : Dictionary<string, string>
    {
        public void Set(string name, string value)
        {
            this[name] = value;
        }

        public string Get(string name)
        {
            return TryGetValue(name, out string value) ? value : null;
        }
    }

    public class mpnCardFiles : List<mpnCardFile>
    {
        public mpnCardFilePropertyDefinitions PropertyDefinitions { get; } = new mpnCardFilePropertyDefinitions();
    }

    /// <summary>The file properties a reader shows as columns.</summary>
    public class mpnCardFilePropertyDefinitions : List<mpnCardFilePropertyDefinition>
    {
        public void AddPropertyDefinition(string name, Type type, int width, int alignment)
        {
            Add(new mpnCardFilePropertyDefinition { Name = name, Type = type, Width = width, Alignment = alignment });
        }
    }

    public class mpnCardFilePropertyDefinition
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public int Width { get; set; }
        public int Alignment { get; set; }
    }
}
