// Stand-in for the LandeFen host: TorraNor.LandeFen.Data.ArchiveDataSet, the program's archive of raw card files,
// kept as archive.json in the archive folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorraNor.LandeFen.Data
{
    public partial class ArchiveDataSet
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

        /// <summary>The kinds of message an archive set holds (the readers' spellings).</summary>
        public enum MessageType
        {
            Info,
            Warning,
            Message = Info,
            Notification = Info,
        }

        /// <summary>True when a card manager has archived a file of that name before.</summary>
        public bool HasFile(Guid cardManagerKey, string fileName)
        {
            return ArchiveSets.Where(set => set.CardManagerKey == cardManagerKey)
                              .Any(set => set.Files.Any(file => string.Equals(file.Name, fileName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>A new archive set of the card manager, with its raw folder made; the reader fills in its task, season and comment.</summary>
        public ArchiveSetRow CreateArchiveSet(Guid cardManagerKey, string cardId, string cardManagerName, Version cardManagerVersion, string contentType)
        {
            return NewArchiveSet(cardManagerKey, null, null, null, null);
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

        public partial class ArchiveSetRow
        {
            public Guid ArchiveSetKey { get; set; }
            public Guid CardManagerKey { get; set; }
            public string TaskName { get; set; }
            public string Season { get; set; }
            public int? CropYear { get; set; }
            public string Comment { get; set; }
            public string RawFolder { get; set; }
            public List<ArchiveFileRow> Files { get; set; } = new List<ArchiveFileRow>();

            /// <summary>Messages about the archiving, such as files left out.</summary>
            public List<string> Messages { get; set; } = new List<string>();

            /// <summary>The set's data files.</summary>
            public DataFileRow[] GetDataFileRows()
            {
                return Files.Select(f => new DataFileRow { Name = f.Name, Size_kb = f.Size }).ToArray();
            }

            /// <summary>KB of the set's files.</summary>
            public int DataSize_kb => Files.Sum(f => f.Size);

            /// <summary>Notes which reader archives into the set, and the crop year.</summary>
            public void WriteContent(Guid readerKey, IEnumerable<string> fileKeys, int? cropYear)
            {
                ReaderKey = readerKey;
                CropYear = cropYear;
            }

            public Guid? ReaderKey { get; set; }

            /// <summary>Whether this set (of that key) holds a file of that name.</summary>
            public bool ContainsFile(Guid archiveSetKey, string name)
            {
                return archiveSetKey == ArchiveSetKey && Files.Any(f => f.Name == name);
            }

            /// <param name="size">Size in KB.</param>
            public void AddFile(string name, int size)
            {
                Files.Add(new ArchiveFileRow { Name = name, Size = size });
            }
        }

        public class DataFileRow
        {
            public string Name { get; set; }
            public int Size_kb { get; set; }
        }

        public class ArchiveFileRow
        {
            public string Name { get; set; }
            public int Size { get; set; }
        }
    }
}
