// Stand-in for the LandeFen host: TorraNor.Utilities diagnostics (the messages a card writer or exporter hands back) and the rounding methods of MathUtils.
using System;
using System.Collections.Generic;

namespace TorraNor.Utilities
{
    public enum mpnDiagnosticType
    {
        Information,
        Notice,
        Warning,
        Error,
        /// <summary>A step failed and wrote nothing more.</summary>
        Critical,
        eError = Error,
        Fatal = Critical,
        Flag = Information,
        Advisory = Notice,
    }

    public class mpnDiagnostic
    {
        public mpnDiagnosticType Type { get; set; }
        public string Message { get; set; }
        /// <summary>What the message is about (a work item, a crop zone, a prescription).</summary>
        public string Context { get; set; }
        /// <summary>The step that gave the message.</summary>
        public string Source { get; set; }
        public Exception Exception { get; set; }

        public override string ToString()
        {
            return $"{Type}: {Message} ({Context})";
        }
    }

    public partial class mpnDiagnostics : List<mpnDiagnostic>
    {
        public void Add(mpnDiagnosticType type, string message, string context = null, string source = null, Exception exception = null)
        {
            Add(new mpnDiagnostic { Type = type, Message = message, Context = context, Source = source, Exception = exception });
        }

        /// <summary>With the code line and member that gave the message (not kept here).</summary>
        public void Add(mpnDiagnosticType type, string message, string context, string source, int line, string member)
        {
            Add(type, message, context, source);
        }

        public void Add(mpnDiagnosticType type, string message, string context, string source, Exception exception, int line, string member)
        {
            Add(type, message, context, source, exception);
        }

        public void Add(mpnDiagnosticType type, string message, string context, int line, string member)
        {
            Add(type, message, context, member);
        }

        /// <summary>Adds the message and logs it.</summary>
        public void Add(log4net.ILog logger, mpnDiagnosticType type, string message, string context, int line, string member)
        {
            if (type >= mpnDiagnosticType.Error)
                logger.Error(message);
            else
                logger.Info(message);
            Add(type, message, context, member);
        }

        /// <summary>Adds the messages of other diagnostics (none when they are these).</summary>
        public void Add(mpnDiagnostics other)
        {
            if (other != null && !ReferenceEquals(other, this))
                AddRange(other);
        }
    }

    public static class MathUtils
    {
        public enum mpnRoundMethod
        {
            Nearest,
            Down,
        }
    }
}
