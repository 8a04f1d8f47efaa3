// Stand-in for the LandeFen host: TorraNor.Utilities.Logging, the host's log message kinds over log4net.
using System;
using log4net;

namespace TorraNor.Utilities.Logging
{
    public enum mpnLogMsgType
    {
    }

    public static class mpnLogExtensions
    {
        public static void Error(this ILog logger, string message, mpnLogMsgType type, Exception ex)
        {
            logger.Error(message, ex);
        }
    }

    public static class mpnILogExtensions
    {
        public static void Info(ILog logger, string message)
        {
            logger.Info(message);
        }
    }
}
