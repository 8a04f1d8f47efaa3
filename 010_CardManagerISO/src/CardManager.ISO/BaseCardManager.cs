/*
 * Common base for the ISO card managers. It holds the key and name a subclass passes in and
 * returns them as Key, Name and ToString. Field operation readers come from CreateCardCore, which
 * subclasses must override, and are handed out only when they report data. Resource readers are a
 * ResourcesCardReader in every case.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.ISO
{ 
    public class BaseCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public BaseCardManager(Guid key, string name)
        {
            _key = key;
            _name = name;
            
        }

        public override bool CanReadResourcesCards
        {
            get { return true; }
        }

        public override Guid Key
        {
            get { return _key; }
        }

        public override string Name
        {
            get { return _name; }
        }


        public override Version Version
        {
            // Reports this assembly's version, so every manager in it shares one version.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        protected virtual FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            throw new NotImplementedException();
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var reader = CreateCardCore(baseFolder, options);
            // A reader that found no data yields null rather than an empty reader.
            if (reader.HasData) return reader;
            return null;
        }

        public override mpnResourcesCardReader GetResourcesCardReader(string baseFolder, mpnCardOptions options = null)
        {
            return new ResourcesCardReader(baseFolder, this, options);
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
