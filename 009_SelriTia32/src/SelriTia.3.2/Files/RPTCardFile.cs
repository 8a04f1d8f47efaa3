/*
 * Describes one card file found on disk. The constructor records the file and its path, marks it
 * selected, stores its size rounded to whole kilobytes as a display property and sets Season to
 * "0".
 */
using System;
using System.Linq;
using System.IO;
using System.Globalization;

using log4net;

using TorraNor.LandeFen;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Falcon
{
	public class RPTCardFile : mpnCardFile
	{
		#region Constructors

		public RPTCardFile(string key, FileInfo fileInfo, mpnCardReader reader) : base(key, reader)
		{
			FileInfo = fileInfo;
			FullPath = fileInfo.FullName;
			Selected = true;

			// Card files contain version as part of base name--never strip from base name
			Name = Path.GetFileName(FullPath);
			double size = Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo);
			// Adding 512 before the later cast to long rounds to the nearest KB instead of
			// truncating: 1600 bytes gives 2112 / 1024 = 2.06, shown as "2 KB".
			size = (size + 512) / 1024;
			Properties.Set("Size", string.Format("{0} KB", ((long)size).ToString()));

			Season = "0";

		}
		#endregion

		#region Properties

		internal FileInfo FileInfo { get; }

		internal bool IsValid { get { return FileInfo != null; } }

		#endregion
	}
}
