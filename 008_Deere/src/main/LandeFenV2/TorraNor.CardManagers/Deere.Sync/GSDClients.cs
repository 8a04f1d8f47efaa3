using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// Clients read from clnt5_0.gsx in baseFolder. If that file is absent, the list holds one
    /// "Unknown" client with tag 0.
    /// </summary>
    internal class GSDClients : List<GSDClients.GSDClient>
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        internal GSDClients(string baseFolder)
        {
            Gsx5File = Path.Combine(baseFolder, "clnt5_0.gsx");
            Gsx3File = Path.Combine(baseFolder, "clnt3_0.gsx");
            if (File.Exists(Gsx5File))
            {
                var lreader = new BinaryReader(File.OpenRead(Gsx5File));
                GS30Signature lsig = new GS30Signature(lreader);

                // The signature consumes 32 bytes from the start of the file, so this offset is
                // read at byte 32.
                int indexEntry = lreader.ReadInt32();// start of index

                // Populate the clients list with all the entries in the index
                for (; ; )
                {
                    // Seek the location of the index entry
                    lreader.BaseStream.Seek(indexEntry, SeekOrigin.Begin);

                    // Entry layout: an int16 distance to the next entry (0 means last), an int32
                    // tag, a null-terminated name, then int16 markers.
                    short slength = lreader.ReadInt16(); // this is the index distance to the next index
                    GSDClient lclient = new GSDClient();
                    lclient.Tag = lreader.ReadInt32();
                    lclient.Name = ReadToNull(lreader);

                    // The offset to the link is unknown, but is between the name and the client ID itself
                    // We need to search forward for this number, then for the link itself.
                    short slink = lreader.ReadInt16(); // the unused pad area
                    // Scans int16 markers until 9. A 10 is followed by a null-terminated subfolder
                    // name. A file that ends before a 9 makes ReadInt16 throw
                    // EndOfStreamException.
                    while (slink != 9)
                    {
                        if (slink == 10)
                        {
                            lclient.SubFolder = ReadToNull(lreader);
                        }
                        slink = lreader.ReadInt16();
                    }

                    Add(lclient);

                    // There is at least one client, so if this is the last one, bail out
                    if (slength == 0)
                        break;

                    // Add the length to the index entry to seek to the next one
                    indexEntry += slength;
                }
                lreader.Close();
            }
            else
            {
                GSDClient lclient = new GSDClient();
                lclient.Tag = 0;
                lclient.Name = "Unknown";
                lclient.SubFolder = "";
                Add(lclient);

            }
        }


        internal class GSDClient
        {
            private int _tag = 0;
            private string _name = "";
            private string _subFolder = "";

            internal GSDClient() { }

            /// <summary>
            /// Assigns the field directly, so this subfolder skips the backslash trimming done by
            /// the SubFolder setter.
            /// </summary>
            internal GSDClient(string name, int tag, string subFolder)
            {
                _name = name;
                _tag = tag;
                _subFolder = subFolder;
            }


            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }


            public int Tag
            {
                get { return _tag; }
                set { _tag = value; }
            }

            public string SubFolder
            {
                get { return _subFolder; }
                // Removes leading and trailing backslashes, for example "\\abc\\" becomes "abc". A
                // null value throws.
                set { _subFolder = value.Trim('\\'); }
            }
        }
        public string Gsx5File { get; private set; }
        public string Gsx3File { get; private set; }

        /// <summary>
        /// Reads chars up to a NUL. ReadChar decodes with the reader's encoding, so one char may
        /// use more than one byte.
        /// </summary>
        static private string ReadToNull(BinaryReader reader)
        {
            string lString = "";
            char lChar;

            for (lChar=reader.ReadChar();lChar!=0;lChar=reader.ReadChar())
            {
                lString += lChar;
            }
            return lString;
        }
    }
}
