// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card files and their properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraNor.FieldOps.FCD;
using TorraNor.Resource.Data;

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

        public mpnCardFile(string key)
            : this(key, null)
        {
        }

        public const string GrowerPropertyName = mpnCardReader.GrowerPropertyName;
        public const string FarmPropertyName = mpnCardReader.FarmPropertyName;
        public const string FieldPropertyName = mpnCardReader.FieldPropertyName;
        public const string CropPropertyName = mpnCardReader.CropPropertyName;

        public static mpnCardField CreateField(string grower, string farm, string field)
        {
            return new mpnCardField { Grower = grower, Farm = farm, Field = field };
        }

        public string Key { get; }
        public mpnCardReader CardReader { get; }
        public string FullPath { get; set; }
        public bool Selected { get; set; }
        public virtual DateTime? Date { get; set; }
        public string CardID { get; set; }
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

        public string Grower
        {
            get { return Properties.Get(mpnCardReader.GrowerPropertyName); }
            set { Properties.Set(mpnCardReader.GrowerPropertyName, value); }
        }

        public string Farm
        {
            get { return Properties.Get(mpnCardReader.FarmPropertyName); }
            set { Properties.Set(mpnCardReader.FarmPropertyName, value); }
        }

        public string Field
        {
            get { return Properties.Get(mpnCardReader.FieldPropertyName); }
            set { Properties.Set(mpnCardReader.FieldPropertyName, value); }
        }

        public string Crop
        {
            get { return Properties.Get(mpnCardReader.CropPropertyName); }
            set { Properties.Set(mpnCardReader.CropPropertyName, value); }
        }

        /// <summary>The date to use when the file has none: when it was last written.</summary>
        public virtual DateTime DefaultDate => File.Exists(FullPath) ? File.GetLastWriteTime(FullPath) : DateTime.MinValue;

        /// <summary>The grower, farm and field of the file's properties.</summary>
        protected mpnCardField CreateFieldFromGFFProperties()
        {
            return CreateField(Grower, Farm, Field);
        }

        /// <summary>The grower of that name in the resources, added the first time.</summary>
        public static mpnResourceDataSet.BusinessRow GetOrAddBusinessResource(mpnResourceDataSet resources, string grower)
        {
            mpnResourceDataSet.BusinessRow row = resources.Business.FirstOrDefault(b => b.Name == grower);
            if (row == null)
                resources.Business.Add(row = new mpnResourceDataSet.BusinessRow { Key = Guid.NewGuid(), Name = grower });
            return row;
        }

        /// <summary>The grower's farm of that name in the resources, added the first time.</summary>
        public static mpnResourceDataSet.FarmRow GetOrAddFarmResource(mpnResourceDataSet resources, string grower, string farm)
        {
            Guid businessKey = GetOrAddBusinessResource(resources, grower).Key;
            mpnResourceDataSet.FarmRow row = resources.Farm.FirstOrDefault(f => f.BusinessKey == businessKey && f.Name == farm);
            if (row == null)
                resources.Farm.Add(row = new mpnResourceDataSet.FarmRow { Key = Guid.NewGuid(), Name = farm, BusinessKey = businessKey });
            return row;
        }

        /// <summary>The farm's field of that name in the resources, added the first time.</summary>
        public static mpnResourceDataSet.FieldRow GetOrAddFieldResource(mpnResourceDataSet resources, string grower, string farm, string field)
        {
            Guid farmKey = GetOrAddFarmResource(resources, grower, farm).Key;
            mpnResourceDataSet.FieldRow row = resources.Field.FirstOrDefault(f => f.FarmKey == farmKey && f.Name == field);
            if (row == null)
                resources.Field.Add(row = new mpnResourceDataSet.FieldRow { Key = Guid.NewGuid(), Name = field, FarmKey = farmKey });
            return row;
        }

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

    public class mpnCardFarm
    {
        public string Grower { get; set; }
        public string Name { get; set; }

        /// <summary>The farm of that name, of the grower where given.</summary>
        public static mpnCardFarm CreateFarm(string name, string grower = null)
        {
            return new mpnCardFarm { Grower = grower, Name = name };
        }
    }

    public partial class mpnCardField
    {
        /// <summary>The field of that name on the farm.</summary>
        public static mpnCardField CreateField(string name, mpnCardFarm farm)
        {
            return new mpnCardField { Grower = farm?.Grower, Farm = farm?.Name, Field = name };
        }

        public string Grower { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
    }

    public class mpnCardFileProperties : Dictionary<string, string>
    {
        /// <summary>The property's value; null when the file has none.</summary>
        public new string this[string name]
        {
            get { return Get(name); }
            set { base[name] = value; }
        }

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
        /// <summary>Whether a file of that key is listed.</summary>
        public bool Contains(string key)
        {
            return this.Any(f => f.Key == key);
        }

        /// <summary>The file of that key, or null.</summary>
        public mpnCardFile this[string key] => this.FirstOrDefault(f => f.Key == key);

        public bool TryGetValue(string key, out mpnCardFile file)
        {
            file = this[key];
            return file != null;
        }

        public mpnCardFilePropertyDefinitions PropertyDefinitions { get; } = new mpnCardFilePropertyDefinitions();
    }

    /// <summary>The file properties a reader shows as columns.</summary>
    public class mpnCardFilePropertyDefinitions : List<mpnCardFilePropertyDefinition>
    {
        public void AddPropertyDefinition(string name, Type type, int width)
        {
            AddPropertyDefinition(name, type, width, 0);
        }

        public void AddPropertyDefinition(string name, Type type, int width, int alignment)
        {
            Add(new mpnCardFilePropertyDefinition { Name = name, Type = type, Width = width, Alignment = alignment });
        }

        /// <summary>A column shown as the enumeration value says (the readers' spellings: display and edit type, category, sort, filter method).</summary>
        public void AddPropertyDefinition(string name, Type type, Enum display = null, Enum edit = null)
        {
            Add(new mpnCardFilePropertyDefinition { Name = name, Type = type });
        }

        /// <summary>Whether a column of that name is defined.</summary>
        public bool Contains(string name)
        {
            return this.Any(d => d.Name == name);
        }
    }

    public class mpnCardFilePropertyDefinition
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public int Width { get; set; }
        public int Alignment { get; set; }

        public enum PropCategory
        {
            Field,
        }
    }

    /// <summary>How the program shows a file property column.</summary>
    public static class mpnProperty
    {
        public enum FleetViewDisplayType
        {
            Attribute,
            Detail,
        }

        public enum FleetViewEditType
        {
            None,
        }
    }

    public enum CardFileProperty
    {
        Sort,
    }

    /// <summary>How the program filters a file property column.</summary>
    public enum mpnPropertyFilterMethods
    {
        Contains,
        Begins,
    }
}
