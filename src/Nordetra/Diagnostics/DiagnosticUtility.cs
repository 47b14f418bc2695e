using System;
using System.Diagnostics;

namespace Nordetra.Diagnostics
{
    /// <summary>
    /// Writes events to a trace source.
    /// </summary>
    public class DiagnosticUtility
    {
        readonly TraceSource _source;

        public DiagnosticUtility(TraceSource source)
        {
            _source = source;
        }

        /// <summary>
        /// The format is used as the message as it is when no arguments are given.
        /// </summary>
        public void Trace(TraceEventType type, int id, Exception exception, object data, string format, params object[] args)
        {
            _source.TraceEvent(type, id, args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
