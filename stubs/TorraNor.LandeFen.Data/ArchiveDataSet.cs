// Stand-in for the LandeFen host: TorraNor.LandeFen.Data.ArchiveDataSet, the program's archive of raw card files,
// kept as archive.json in the archive folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorraNor.LandeFen.Data
{
    public class ArchiveDataSet
    {
        private const string IndexFileName = "archive.json";

        public ArchiveDataSet(string folder)
        {
            Folder = Path.GetFullPath(folder);
            string index = Path.Combine(Folder, IndexFileName);
            if (File.Exists(index))
                ArchiveSets = JsonSerializer.Deserialize<List<ArchiveSetRow>>(File.ReadAllText(index));
        }

        public string Folder { get; }
        public List<ArchiveSetRow> ArchiveSets { get; } = new List<ArchiveSetRow>();

        /// <summary>True when a card manager has archived a file of that name before.</summary>
        public bool HasFile(Guid cardManagerKey, string fileName)
        {
            return ArchiveSets.Where(set => set.CardManagerKey == cardManagerKey)
                              .Any(set => set.Files.Any(file => string.Equals(file.Name, fileName, StringComparison.OrdinalIgnoreCase)));
        }

        public ArchiveSetRow NewArchiveSet(Guid cardManagerKey, string taskName, string season, int? cropYear, string comment)
        {
            var row = new ArchiveSetRow
            {
                ArchiveSetKey = Guid.NewGuid(),
                CardManagerKey = cardManagerKey,
                TaskName = taskName,
                Season = season,
                CropYear = cropYear,
                Comment = comment,
            };
            row.RawFolder = Path.Combine(Folder, "Raw", row.ArchiveSetKey.ToString());
            Directory.CreateDirectory(row.RawFolder);
            ArchiveSets.Add(row);
            return row;
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, IndexFileName), JsonSerializer.Serialize(ArchiveSets, new JsonSerializerOptions { WriteIndented = true }));
        }

        public class ArchiveSetRow
        {
            public Guid ArchiveSetKey { get; set; }
            public Guid CardManagerKey { get; set; }
            public string TaskName { get; set; }
            public string Season { get; set; }
            public int? CropYear { get; set; }
            public string Comment { get; set; }
            public string RawFolder { get; set; }
            public List<ArchiveFileRow> Files { get; set; } = new List<ArchiveFileRow>();

            /// <param name="size">Size in KB.</param>
            public void AddFile(string name, int size)
            {
                Files.Add(new ArchiveFileRow { Name = name, Size = size });
            }
        }

        public class ArchiveFileRow
        {
            public string Name { get; set; }
            public int Size { get; set; }
        }
    }
}
