/*
 * Exception for failed XPS-to-PDF conversion. It derives directly from Exception, not
 * PrintingFailureException, so handlers that catch printing failures will not catch it.
 */
using System;

namespace IxraRia.Printer.External.Shared.Exceptions
{
    public class XpsToPdfConversionFailureException : Exception
    {
        public XpsToPdfConversionFailureException(string message)
            : base(message)
        {
        }

        public XpsToPdfConversionFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
