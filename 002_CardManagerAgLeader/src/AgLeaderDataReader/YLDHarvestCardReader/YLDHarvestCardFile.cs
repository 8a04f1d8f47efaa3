/*
 * Card file for one harvest .yld file: it starts selected, is grouped by its folder path as
 * CardID, records its size rounded to the nearest KB and takes season "0".
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.Globalization;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
	public class YLDHarvestCardFile : mpnCardFile
	{
		internal FileInfo FileInfo { get; }

		internal bool IsValid => FileInfo != null;

		public YLDHarvestCardFile(string key, FileInfo fileInfo, mpnCardReader reader) : base(key, reader)
		{
			FileInfo = fileInfo;
			FullPath = fileInfo.FullName;

			Selected = true;
			Name = Path.GetFileName(FullPath);
			// CardID is the folder path, matching the folders GetCardLocations returns.
			CardID = fileInfo.Directory.FullName;
			Properties.Set(YLDHarvestCardReader.CardIDPropertyName, CardID);

			// Adding 512 before dividing rounds to the nearest KB: 1535 bytes gives 1 KB, 1536
			// gives 2.
			long size = (long)((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024);
			Properties.Set(YLDHarvestCardReader.SizePropertyName, $"{size} KB");
			Season = "0";
		}
	}
}
