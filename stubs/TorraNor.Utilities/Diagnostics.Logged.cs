// Stand-in for the LandeFen host: TorraNor.Utilities diagnostics, continued: whether there are any, and a message added and logged.
using System.Collections.Generic;

namespace TorraNor.Utilities
{
    public partial class mpnDiagnostics
    {
        public bool HasDiagnostics => Count > 0;

        /// <summary>The messages.</summary>
        public IEnumerable<mpnDiagnostic> Infos => this;

        /// <summary>Adds the message and logs it.</summary>
        public void Add(log4net.ILog logger, mpnDiagnosticType type, string message, string context)
        {
            Add(logger, type, message, context, 0, null);
        }
    }
}
