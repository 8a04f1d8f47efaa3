/*
 * Deletes every card file in Files along with its .fdd and, when present, .fdr companions, logging
 * each failure and still returning true.
 */
using System;
using System.IO;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public partial class GSBaseCardReader
	{
		public virtual bool Clean()
		{
			foreach (mpnCardFile card in this.Files)
			{
				try
				{
					File.Delete(card.FullPath);
					File.Delete(Path.ChangeExtension(card.FullPath, ".fdd"));

					string fdrFilePath = Path.ChangeExtension(card.FullPath, ".fdr");
					if (File.Exists(fdrFilePath))
					{
						File.Delete(fdrFilePath);
					}
				}
				catch (Exception e)
				{
					// An exception on one card skips that card's remaining companions but not the
					// other cards.
					_logger.Error("Clean", e);
				}
			}

			return true;
		}
	}
}
