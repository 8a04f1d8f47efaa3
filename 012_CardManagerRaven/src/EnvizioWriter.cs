/*
 * Writes cards by giving the shared Raven base writer a fixed writer key and an EnvizioExporter
 * rooted at the same output path.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Geometry;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using System;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class EnvizioWriter : RavenBaseCardWriter
    {
        /// <summary>
        /// Static, so every writer instance passes the same key.
        /// </summary>
        private static readonly Guid _key = new Guid("B94FF075-4BD7-475C-AE09-2602B1FA4B91");

        public EnvizioWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) :
            base(_key, new EnvizioExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager) { }
    }
}
