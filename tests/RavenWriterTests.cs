/*
 * Publishes the shared setup fixture through the Raven Viper Pro and Envizio Pro managers, and
 * exports it through each manager's card exporter into a second folder, then reads the rx-map
 * shapefiles back. The writer makes one shapefile per product, named after it, with a rate column
 * named after it; the exporter makes one per field operation plus a boundary file. The two theory
 * rows differ only in the folder the maps land in.
 */
using System;
using System.IO;
using System.Linq;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Host;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The Raven Viper Pro and Envizio Pro writers and exporters on tests/data/Setup/setup.json: shapefile rx maps in the folder each field computer reads.</summary>
    public class RavenWriterTests
    {
        /// <summary>
        /// The cast unboxes, so the column must hold doubles; rates come back in file order.
        /// </summary>
        private static double[] Rates(string shapefile, string column) => mpnShapefileReader.ReadIntoGISVectorFeatureSet(shapefile).Select(f => (double)f[column]).ToArray();

        [Theory]
        [InlineData("Raven Viper Pro - 4", "rxMaps")]
        [InlineData("Raven Envizio Pro", "ePro/WorkOrders/rxMaps")]
        public void WritesAndExportsTheRxMapsOfEachProduct(string manager, string rxMaps)
        {
            Setup setup = Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));
            string folder = Cards.NewFolder(), exported = Cards.NewFolder();
            setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration()));
            // Setup.Run drives the exporter over setup.ToExport().
            Setup.Run(Cards.Manager(manager).CreateCardExporter(exported, setup.ToExport(), null));

            Assert.Equal(new[] { 12d, 15, 18 }, Rates(Path.Combine(folder, rxMaps, "UAN 28.shp"), "UAN_28"));
            Assert.Equal(new[] { 30000d, 32000, 34000 }, Rates(Path.Combine(folder, rxMaps, "Corn Seed.shp"), "Corn_Seed"));
            Assert.Equal(new[] { 5d }, Rates(Path.Combine(folder, rxMaps, "Starter.shp"), "Starter"));
            // The exported planting map holds the UAN 28 rates under the same column name.
            Assert.Equal(new[] { 12d, 15, 18 }, Rates(Path.Combine(exported, rxMaps, "North 40 planting.shp"), "UAN_28"));
            Assert.True(File.Exists(Path.Combine(exported, rxMaps, "Bottom_Boundary.shp")));
        }
    }
}
