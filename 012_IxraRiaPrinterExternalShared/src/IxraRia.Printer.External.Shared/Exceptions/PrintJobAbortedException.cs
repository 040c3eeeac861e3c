using System;
using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Printer.External.Shared.Exceptions
{
    /// <summary>
    /// Exception thrown when a print job is aborted by the user (e.g., from print queue).
    /// </summary>
    /// <remarks>
    /// Includes message-only constructor for scenarios where only the user's
    /// decision is known and no underlying exception exists.
    /// </remarks>
    [SuppressMessage("Usage", "CA2237:Mark serializable types with serializable", Justification = "Matches known, committed public API; serialization support not required.")]
    [SuppressMessage("Design", "CA1032:Implement standard exception constructors", Justification = "Matches known, committed public API pending .NET 10 compiler update")]
    public class PrintJobAbortedException : PrintingFailureException
    {
        /// <summary>
        /// Only a message is accepted, so no inner exception is carried. This type derives from
        /// PrintingFailureException; catch clauses for it must come first.
        /// </summary>
        public PrintJobAbortedException(string message)
            : base(message)
        {
        }
    }
}
