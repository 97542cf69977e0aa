using System.Diagnostics;

namespace Dorrinex.Business.ReWe.Import
{
    /// <summary>
    /// Shared objects of the import library.
    /// </summary>
    internal static class Static
    {
        /// <summary>
        /// Trace source of the library (configured under system.diagnostics/sources).
        /// </summary>
        internal static readonly TraceSource Trace = new TraceSource("Dorrinex.Business.ReWe.Import");
    }
}
