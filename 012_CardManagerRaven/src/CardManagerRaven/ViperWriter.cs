/*
 * Viper card writer that gives its base writer a fixed writer GUID and a new ViperExporter on the
 * same output path, created with no Export argument.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class ViperWriter : RavenBaseCardWriter
    {
        static readonly Guid _key = new Guid("8586CFBD-0263-4EC8-978D-897F67A2DA0A");
        public ViperWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(ViperWriter._key, new ViperExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
        { }
    }
}
