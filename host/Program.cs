/*
 * Runs one command-line command against the card managers composed from the card manager assembly,
 * picked by the first argument. Main composes the managers sorted by name, then dispatches to a
 * command method that narrows them with CardManagerCatalog.Select by an optional manager name. The
 * read, archive and split commands go through Readers to get a field operations reader per manager
 * that recognises the card folder. The write and export commands instead load a Setup and report
 * their diagnostics and the files on disk through PrintWritten. The return value is the process
 * exit code: 0 after a command, 1 after usage or when no manager fits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using log4net.Config;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.Data;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.Host
{
    /// <summary>The start: does the part of the LandeFen program that loads and runs the card managers.</summary>
    public static class Program
    {
        /// <summary>
        /// Cap on how many FCD sites PrintOpRegion prints per op region; the site count and
        /// mappable count still cover all sites.
        /// </summary>
        private const int SitesShown = 3;

        public static int Main(string[] args)
        {
            // Sets up log4net's basic console configuration on the entry assembly's repository
            // before any manager is composed or run.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            // Positional arguments after the command, with every "--" option removed so options
            // may sit anywhere; for "archive in out --only-new Foo" this gives [in, out, Foo].
            List<string> rest = args.Skip(1).Where(a => !a.StartsWith("--")).ToList();
            // Null when no arguments are given, which falls to the default case and prints usage.
            string command = args.FirstOrDefault();
            // Composition runs before the switch, so it happens for every command, usage included.
            List<mpnCardManager> managers = CardManagerCatalog.Compose();

            // Each "when" guard checks the positional count; too few arguments fall through to
            // usage, so "write Foo setup.json" (two of three) returns 1.
            switch (command)
            {
                case "list":
                    List(managers);
                    return 0;
                case "read" when rest.Count >= 1:
                    Read(managers, rest[0], rest.ElementAtOrDefault(1));
                    return 0;
                case "archive" when rest.Count >= 2:
                    // The flag is looked for in the whole argument list, so its position does not
                    // matter.
                    Archive(managers, rest[0], rest[1], rest.ElementAtOrDefault(2), args.Contains("--only-new"));
                    return 0;
                case "split" when rest.Count >= 2:
                    Split(managers, rest[0], rest[1], rest.ElementAtOrDefault(2));
                    return 0;
                case "resources" when rest.Count >= 1:
                    Resources(managers, rest[0], rest.ElementAtOrDefault(1));
                    return 0;
                case "write" when rest.Count >= 3:
                    return Write(managers, rest[0], rest[1], rest[2]);
                case "export" when rest.Count >= 3:
                    // The version comes from the raw arguments, since "--version=" options were
                    // removed from rest.
                    return Export(managers, rest[0], rest[1], rest[2], Version(args));
                default:
                    Console.WriteLine("usage: list");
                    Console.WriteLine("       read <card folder> [manager name]");
                    Console.WriteLine("       archive <card folder> <archive folder> [manager name] [--only-new]");
                    Console.WriteLine("       split <card folder> <out folder> [manager name]");
                    Console.WriteLine("       resources <card folder> [manager name]");
                    Console.WriteLine("       write <manager name> <setup file> <out folder>");
                    Console.WriteLine("       export <manager name> <setup file> <out folder> [--version=<n>]");
                    return 1;
            }
        }

        /// <summary>
        /// Prints each manager's name, its key in literal braces (the tripled braces escape two and
        /// interpolate one) and what it offers; "reading" comes from a type test, the other two
        /// from capability flags.
        /// </summary>
        private static void List(IEnumerable<mpnCardManager> managers)
        {
            foreach (mpnCardManager manager in managers)
            {
                var offers = new List<string>();
                if (manager is mpnFieldOpsCardManager)
                    offers.Add("reading");
                if (manager.CanReadResourcesCards)
                    offers.Add("resources");
                if (manager.CanWriteCards)
                    offers.Add("writing");
                Console.WriteLine($"{manager.Name}  {{{manager.Key}}}  {string.Join(", ", offers)}");
            }
        }

        /// <summary>
        /// Lazily yields one reader per selected manager; a manager whose GetFieldOpsCardReader
        /// returns null for this folder is skipped, and each reader is only created when the
        /// caller's loop reaches it.
        /// </summary>
        private static IEnumerable<mpnFieldOpsCardReader> Readers(IEnumerable<mpnCardManager> managers, string folder, string name)
        {
            foreach (mpnCardManager manager in CardManagerCatalog.Select(managers, name))
            {
                mpnFieldOpsCardReader reader = manager.GetFieldOpsCardReader(folder);
                if (reader != null)
                    yield return reader;
            }
        }

        /// <summary>
        /// For each reader, prints its files, its HTML summary as plain text, then every field op
        /// and op region from processing; read errors come back inside each result and are printed
        /// rather than stopping the loop.
        /// </summary>
        private static void Read(IEnumerable<mpnCardManager> managers, string folder, string name)
        {
            foreach (mpnFieldOpsCardReader reader in Readers(managers, folder, name))
            {
                Console.WriteLine($"== {reader.Name}");
                PrintFiles(reader);
                Console.WriteLine("Summary:");
                Console.WriteLine(HtmlToText(reader.GetSummary()));

                foreach (mpnFieldOpsCardFileReadResult result in reader.Process(null))
                {
                    foreach (mpnFieldOpRow fieldOp in result.FieldOps)
                    {
                        Console.WriteLine($"Field op '{fieldOp.Name}' ({fieldOp.Task}), {fieldOp.OpRegions.Count} op regions");
                        foreach (mpnOpRegionRow region in fieldOp.OpRegions)
                            PrintOpRegion(region);
                    }
                    foreach (mpnFieldOpsCardFileReadError error in result.Errors)
                        Console.WriteLine($"Read error: {error.Exception.Message}");
                }
            }
        }

        /// <summary>
        /// Takes the base reader type so Read and Resources share it for both reader kinds.
        /// </summary>
        private static void PrintFiles(mpnCardReader reader)
        {
            Console.WriteLine($"Files ({reader.Files.Count}):");
            foreach (mpnCardFile file in reader.Files)
            {
                string properties = string.Join(", ", file.Properties.Select(p => $"{p.Key}={p.Value}"));
                Console.WriteLine($"  {file.Key}  {(file.Selected ? "selected" : "not selected")}  {file.Date:yyyy-MM-dd HH:mm}  {properties}");
            }
        }

        private static void PrintOpRegion(mpnOpRegionRow region)
        {
            // Counts mappable sites for the summary line; the total includes sites that are not
            // mappable.
            int mappable = region.FCD.Count(s => s.Mappable);
            Console.WriteLine($"  Op region '{region.Name}' {region.MonitorBrand} {region.MonitorModel}: {region.FCD.Count} sites ({mappable} mappable), {region.Acres:0.####} ac, {region.StartTime:yyyy-MM-dd HH:mm:ss} to {region.EndTime:yyyy-MM-dd HH:mm:ss}");
            Console.WriteLine($"    Properties: {string.Join(", ", region.TaskPropertyUses.Select(p => $"{p.Name}={p.Value}"))}");
            foreach (mpnComponentUseRow component in region.ComponentUses)
                Console.WriteLine($"    Component {component.Name}: width {component.Width:0.###} m");
            foreach (mpnProductUseRow product in region.ProductUses)
                Console.WriteLine($"    Product '{product.Name}': quantity {product.SrcQuantity:0.####} over {product.SrcArea:0.##} {product.SrcAreaUnit}, rate {product.SrcRate:0.######}, {product.Acres:0.####} ac");
            foreach (mpnSensorValueRow sensor in region.SensorValues)
                Console.WriteLine($"    Sensor total {sensor.Name}: {sensor.Value:0.####}");
            foreach (mpnMarkerRow marker in region.Markers)
                Console.WriteLine($"    Marker '{marker.Note}' at {marker.Latitude:0.000000},{marker.Longitude:0.000000}");
            // Only the first SitesShown sites are printed, each with the value of every sensor
            // total taken from the site at that sensor's FCDIndex, so the columns follow the order
            // of SensorValues.
            foreach (mpnFCDSites.FCDSite site in region.FCD.Take(SitesShown))
            {
                string values = string.Join(" ", region.SensorValues.Select(sv => $"{sv.Name}={site[sv.FCDIndex]:0.####}"));
                Console.WriteLine($"    Site {site.Latitude:0.000000},{site.Longitude:0.000000} {values} width={site.Width:0.##}cm distance={site.Distance:0.##}cm pass={site.Pass}");
            }
        }

        /// <summary>
        /// One archive data set gathers the results of all readers and is saved once after the
        /// loop, so an exception from any reader leaves nothing saved.
        /// </summary>
        private static void Archive(IEnumerable<mpnCardManager> managers, string folder, string archiveFolder, string name, bool onlyNew)
        {
            var archive = new ArchiveDataSet(archiveFolder);
            foreach (mpnFieldOpsCardReader reader in Readers(managers, folder, name))
            {
                Console.WriteLine($"== {reader.Name}");
                mpnArchiveResult result = reader.Archive(null, archive, onlyNew, "Archived by the host", null);
                Console.WriteLine($"Archive sets: {result.ArchiveSets.Count}");
                foreach (ArchiveDataSet.ArchiveSetRow set in result.ArchiveSets)
                {
                    Console.WriteLine($"  Set {set.ArchiveSetKey} task '{set.TaskName}' season '{set.Season}' in {set.RawFolder}");
                    foreach (ArchiveDataSet.ArchiveFileRow file in set.Files)
                        Console.WriteLine($"    {file.Name} ({file.Size} KB)");
                }
            }
            archive.Save();
        }

        /// <summary>Splits the card with each reader that splits, into the smallest parts it makes (a split size of 0 MB: each
        /// part the reader keeps together in a folder of its own), and prints the folders made and what each holds.</summary>
        private static void Split(IEnumerable<mpnCardManager> managers, string folder, string outFolder, string name)
        {
            // Readers that cannot split are skipped without output.
            foreach (mpnFieldOpsCardReader reader in Readers(managers, folder, name).Where(r => r.CanSplitData))
            {
                Console.WriteLine($"== {reader.Name}");
                // Each manager writes into its own subfolder of the output folder, named from the
                // manager name made usable as a file name.
                string output = Path.Combine(outFolder, reader.CardManager.Name.AsValidFilename(true));
                List<string> parts = reader.SplitData(folder, output, 0);
                Console.WriteLine($"Folders made: {parts.Count}");
                foreach (string part in parts)
                {
                    Console.WriteLine($"  {part}");
                    // Ordinal sorting gives the same listing order whatever order the file system
                    // returns.
                    foreach (string file in Directory.GetFiles(part, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        Console.WriteLine($"    {Path.GetRelativePath(part, file)} ({new FileInfo(file).Length} bytes)");
                }
            }
        }

        /// <summary>
        /// Lists the growers, farms, fields and guidance patterns read from each selected manager's
        /// resources reader; managers without a reader, or whose reader has no data, are skipped.
        /// </summary>
        private static void Resources(IEnumerable<mpnCardManager> managers, string folder, string name)
        {
            foreach (mpnCardManager manager in CardManagerCatalog.Select(managers, name))
            {
                mpnResourcesCardReader reader = manager.GetResourcesCardReader(folder);
                if (reader == null || !reader.HasData)
                    continue;
                Console.WriteLine($"== {reader.Name}");
                PrintFiles(reader);
                mpnResourceDataSet resources = reader.ReadSetup();
                foreach (mpnResourceDataSet.BusinessRow grower in resources.Business)
                    Console.WriteLine($"Grower '{grower.Name}'");
                foreach (mpnResourceDataSet.FarmRow farm in resources.Farm)
                    Console.WriteLine($"Farm '{farm.Name}' of {resources.Business.Find(b => b.Key == farm.BusinessKey)?.Name}");
                foreach (mpnResourceDataSet.FieldRow field in resources.Field)
                    Console.WriteLine($"Field '{field.Name}' of {resources.Farm.Find(f => f.Key == field.FarmKey)?.Name}");
                foreach (mpnResourceDataSet.GuidancePatternRow row in resources.GuidancePattern)
                {
                    // Only a curve pattern has a point list; every other pattern type is shown as
                    // 2 points.
                    int points = row.GuidancePattern is mpnCurveGuidancePattern curve ? curve.Curve.Count : 2;
                    Console.WriteLine($"Guidance pattern '{row.Name}' ({row.GuidancePattern.GetType().Name}, {points} points) from {row.Source}, field {resources.Field.Find(f => f.Key == row.RelatedDomainKey)?.Name}");
                }
                (reader as IDisposable)?.Dispose(); // a reader may hold temporary folders
            }
        }

        /// <summary>Publishes the setup's resources (when the writer writes a setup card) and each prescription as a work item.</summary>
        private static int Write(IEnumerable<mpnCardManager> managers, string name, string setupFile, string folder)
        {
            // Takes the first selected manager that can write; with no name this is the first
            // writer in name order, because Compose sorts by name.
            mpnCardManager manager = CardManagerCatalog.Select(managers, name).FirstOrDefault(m => m.CanWriteCards);
            if (manager == null)
            {
                Console.WriteLine($"No card manager '{name}' writes cards");
                return 1;
            }
            Setup setup = Setup.Load(setupFile);
            Directory.CreateDirectory(folder); // the card the user picks
            // Variety layers are exported only when the setup has layers, which Setup adds only
            // for fields with varieties.
            mpnCardWriter writer = manager.GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration { ExportVarietyLayers = setup.Resources.Layer.Count > 0 });
            Console.WriteLine($"== {manager.Name}: writer '{writer.Capabilities.WriterName}'");
            mpnDiagnostics diagnostics = setup.Publish(writer);
            foreach (mpnVRAPrescription prescription in setup.WorkItems.SelectMany(i => i.Prescriptions))
            {
                // "?." with "> 0" is false for null stats, so products without writer statistics
                // are skipped.
                foreach (mpnVRAPrescribedProduct product in prescription.Products.Where(p => p.WriterStats?.Count > 0))
                    Console.WriteLine($"Prescription '{prescription.LayerName}', {product.Name}: {product.WriterStats.Count} zones, rates {product.WriterStats.Minimum:0.###} to {product.WriterStats.Maximum:0.###}, average {product.WriterStats.Average:0.###}");
            }
            PrintWritten(diagnostics, folder);
            return 0;
        }

        /// <summary>The card format version the user chose (--version=n, as a GreenStar card's 2 or 3), or null.</summary>
        private static int? Version(string[] args)
        {
            string option = args.FirstOrDefault(a => a.StartsWith("--version="));
            // Only the first "--version=" option counts; "--version=3" gives 3, and "--version=x"
            // or no option gives null.
            return option != null && int.TryParse(option.Substring("--version=".Length), out int version) ? version : null;
        }

        /// <summary>Runs the manager's exporter on an export filled from the setup.</summary>
        private static int Export(IEnumerable<mpnCardManager> managers, string name, string setupFile, string folder, int? version)
        {
            Setup setup = Setup.Load(setupFile);
            // ToExport runs inside the lambda, so each manager tried gets a fresh export;
            // FirstOrDefault stops at the first manager that returns an exporter, and the setup
            // file is loaded and read even when none does.
            ICardExporter exporter = CardManagerCatalog.Select(managers, name).Select(m => m.CreateCardExporter(folder, setup.ToExport(), version)).FirstOrDefault(e => e != null);
            if (exporter == null)
            {
                Console.WriteLine($"No card manager '{name}' offers an exporter");
                return 1;
            }
            Console.WriteLine($"== {name}: exporter {exporter.GetType().Name}");
            // The exporter is created with the folder path first; the folder only has to exist by
            // the time Setup.Run executes it.
            Directory.CreateDirectory(folder);
            PrintWritten(Setup.Run(exporter), folder);
            return 0;
        }

        /// <summary>
        /// Prints every diagnostic, then every file under the folder recursively with its size,
        /// including files that were there before the command.
        /// </summary>
        private static void PrintWritten(mpnDiagnostics diagnostics, string folder)
        {
            foreach (mpnDiagnostic diagnostic in diagnostics)
                Console.WriteLine(diagnostic);
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            Console.WriteLine($"Files written ({files.Length}):");
            foreach (string file in files)
                Console.WriteLine($"  {Path.GetRelativePath(folder, file)} ({new FileInfo(file).Length} bytes)");
        }

        /// <summary>
        /// Turns list items into indented dashes and paragraph and list ends into line breaks
        /// before removing the remaining tags;
        /// "&lt;p&gt;A&lt;/p&gt;&lt;ul&gt;&lt;li&gt;B&lt;/li&gt;&lt;/ul&gt;" becomes "A", a
        /// newline, then "  - B".
        /// </summary>
        private static string HtmlToText(string html)
        {
            string text = Regex.Replace(html, "<li>", "\n  - ");
            text = Regex.Replace(text, "</p>|<ul>", "\n");
            text = Regex.Replace(text, "<[^>]+>", "");
            // Runs of newlines left by adjacent tags collapse to one, and Trim removes the leading
            // and trailing breaks.
            return Regex.Replace(text, "\n+", "\n").Trim();
        }
    }
}
