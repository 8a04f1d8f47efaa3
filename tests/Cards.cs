/*
 * Helpers shared by the card tests. They find a card manager by name, and copy a card from the
 * test data into a fresh temp folder or name a new one. They also read a field-ops card expecting
 * exactly one error-free result, and archive a card twice to count the copies.
 */
using System;
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.LandeFen.Host;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>Card folders copied from tests/data, and the card managers MEF finds in the built assembly.</summary>
    internal static class Cards
    {
        public static mpnCardManager Manager(string name)
        {
            // The catalog is composed again on each call, and Single throws unless exactly one
            // manager has the name.
            return CardManagerCatalog.Select(CardManagerCatalog.Compose(), name).Single();
        }

        public static string Copy(string card)
        {
            // A new Guid gives each copy its own folder, so a test can change its copy without
            // touching other tests' copies.
            string folder = Path.Combine(Path.GetTempPath(), "cards-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(AppContext.BaseDirectory, "data", card);
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                // Files keep their paths relative to the source, so subfolders are rebuilt in the
                // copy.
                string target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        public static string NewFolder(params (string Name, string Text)[] files)
        {
            // When no files are given nothing is created and only the path is returned, which is
            // why callers pass the result to Directory.CreateDirectory.
            string folder = Path.Combine(Path.GetTempPath(), "cards-" + Guid.NewGuid().ToString("N"));
            foreach (var file in files)
            {
                string path = Path.Combine(folder, file.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Text);
            }
            return folder;
        }

        public static mpnFieldOps Read(mpnFieldOpsCardReader reader)
        {
            var results = reader.Process(null).ToList();
            // Every result must be free of errors before the single one is taken.
            Assert.All(results, r => Assert.Empty(r.Errors));
            return Assert.Single(results).FieldOps;
        }

        /// <summary>Archives the card twice, the second time only new data; gives the files copied each time.</summary>
        public static (int First, int Second) ArchiveTwice(mpnFieldOpsCardReader reader, string archiveFolder)
        {
            var archive = new ArchiveDataSet(archiveFolder);
            reader.Archive(null, archive, true, "test", null);
            archive.Save();
            int first = Directory.GetFiles(archiveFolder, "*", SearchOption.AllDirectories).Length - 1;
            // The second pass uses a fresh ArchiveDataSet on the same folder and is not saved.
            mpnArchiveResult again = reader.Archive(null, new ArchiveDataSet(archiveFolder), true, "test", null);
            // The second count is the files present beyond those counted after the first pass.
            int second = Directory.GetFiles(archiveFolder, "*", SearchOption.AllDirectories).Length - 1 - first;
            // The second pass must also report no files in any of its archive sets.
            Assert.Empty(again.ArchiveSets.SelectMany(s => s.Files));
            return (first, second);
        }
    }
}
