// Stand-in for the LandeFen host: TorraNor.Utilities.Logging, the host's log message kinds over log4net.
using System;
using log4net;

namespace TorraNor.Utilities.Logging
{
    public enum mpnLogMsgType
    {
        General,
        None,
        Verbose,
        Normal,
        Error,
        /// <summary>A business rule the data broke.</summary>
        bizRule,
        Debug = Verbose,
    }

    public static class mpnLogExtensions
    {
        public static void Info(this ILog logger, string message, mpnLogMsgType type, Exception ex)
        {
            logger.Info(message, ex);
        }

        public static void Warn(this ILog logger, string message, mpnLogMsgType type)
        {
            logger.Warn(message);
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

namespace TorraNor
{
    /// <summary>The host's Error log extension, in the root namespace so that code in any TorraNor namespace finds it.</summary>
    public static class TorraNorLogExtensions
    {
        public static void Error(this ILog logger, string message, TorraNor.Utilities.Logging.mpnLogMsgType type, Exception ex)
        {
            logger.Error(message, ex);
        }
    }
}
