/*
 * Wraps one data file found on a card as a selectable card file. It takes its name from the file,
 * its card ID from the full path of the folder that holds it, and a rounded size. Season starts at
 * "0" until the reader fills it in.
 */
using System;
using System.Globalization;
using System.IO;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.Data;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using System.Collections.Concurrent;
using log4net;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
   public class ILFApplicationCardFile : mpnCardFile
   {
      #region Public Constructors

      public ILFApplicationCardFile(string key, FileInfo fileInfo, mpnCardReader reader) : base(key, reader)
      {
         this.FileInfo = fileInfo;
         FullPath = fileInfo.FullName;
         Selected = true;
         Name = Path.GetFileName(FullPath);
         CardID = fileInfo.Directory.FullName;
         Properties.Set("CardID",CardID);

         // Rounds the byte length to the nearest kilobyte, with halves rounding up. For example,
         // 1536 bytes gives (1536 + 512) / 1024 = 2, and 511 bytes gives 0 once the cast
         // truncates.
         long size = (long) ((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024);
         Properties.Set(ILFApplicationCardReader.SizePropertyName, $"{size} KB");

         Season = "0";
      }

      #endregion Public Constructors

      internal FileInfo FileInfo { get; }

      internal bool IsValid => FileInfo != null;
   }
}
