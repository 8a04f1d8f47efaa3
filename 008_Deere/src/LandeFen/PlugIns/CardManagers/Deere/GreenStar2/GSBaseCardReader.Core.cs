using System.Collections.Generic;
using System.IO;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public abstract partial class GSBaseCardReader
	{
		///<summary>Creates the card file of a log of the card: an applied or a harvest file, as the reader reads.</summary>
		protected abstract GSBaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, RCDLogFile logFile, string profile,
			int greenStarVersion, IList<IFieldFlagStream> flagStreams);
	}
}
