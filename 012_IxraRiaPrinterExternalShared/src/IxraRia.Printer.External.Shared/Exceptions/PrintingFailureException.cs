/*
 * Exception for printing failures. PrintJobAbortedException derives from it, so catching this type
 * also catches aborted jobs. Both constructors pass straight to Exception.
 */
using System;

namespace IxraRia.Printer.External.Shared.Exceptions
{
    public class PrintingFailureException : Exception
    {
        public PrintingFailureException(string message)
            : base(message)
        {
        }

        public PrintingFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
