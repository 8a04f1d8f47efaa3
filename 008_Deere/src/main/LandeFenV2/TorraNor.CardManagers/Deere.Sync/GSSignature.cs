/*
 * Reads a fixed signature header field by field, in declaration order: five 32-bit integers with
 * two 16-bit ones between them, then 8 pad bytes. This advances the reader 32 bytes, so the
 * caller's next read starts after the header.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    class GS30Signature
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        int KeyCode;
        int ClientID;
        short FarmID;
        short FieldID;
        int Version;
        int CheckSum;
        int OtherInfo;
        byte[] Pad = new byte[8];

        internal GS30Signature() { }
        internal GS30Signature(BinaryReader reader) { Read(reader); }

        /// <summary>
        /// BinaryReader reads little-endian. A stream with fewer than 32 bytes left throws
        /// EndOfStreamException.
        /// </summary>
        internal void Read(BinaryReader reader)
        {
            KeyCode = reader.ReadInt32();
            ClientID = reader.ReadInt32();
            FarmID = reader.ReadInt16();
            FieldID = reader.ReadInt16();
            Version = reader.ReadInt32();
            CheckSum = reader.ReadInt32();
            OtherInfo = reader.ReadInt32();
            Pad = reader.ReadBytes(8);

        }
    }
}
