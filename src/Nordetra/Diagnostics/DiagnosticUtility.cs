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
        /// The format is used as the message as it is when no arguments are given. The event is
        /// also recorded as a log entry of the configured database, whose id the trace line names.
        /// </summary>
        public void Trace(TraceEventType type, int id, Exception exception, object data, string format, params object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Guid? entryId = Pulse.Backend.Current.Logs.Add(type, id, message);
            _source.TraceEvent(type, id, entryId == null ? message : "Log entry " + entryId + ": " + message);
        }
    }
}
