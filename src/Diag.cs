/*
 * Holds the service's shared diagnostics: fixed trace event ids plus one static utility over a
 * "Pulse.Services" trace source that passes only Error-level events and above.
 */
using System.Diagnostics;
using Nordetra.Diagnostics;

namespace Pulse.Services
{
    internal static class Diag
    {
        public enum TraceIds
        {
            ServiceUnhandledException = 12001,
            VideoTranscodeResponseErrorMessage = 12002,
        }

        static DiagnosticUtility _utility = new DiagnosticUtility(new TraceSource("Pulse.Services", SourceLevels.Error));
        public static DiagnosticUtility Utility { get { return Diag._utility; } }
    }
}
