/*
 * Matches an exception for Sentry's exception filtering when its exact runtime type is one of the
 * types given to the constructor.
 */
using System;
using Sentry.Extensibility;

namespace IxraRia.Common.Logging;

public class SentryExceptionFilter : IExceptionFilter
{
    private readonly Type[] _filteredExceptionTypes;

    public SentryExceptionFilter( params Type[] filteredExceptionTypes )
    {
        _filteredExceptionTypes = filteredExceptionTypes;
    }

    public bool Filter( Exception ex )
    {
        // A null exception gives false; subclasses of a listed type do not match, since only equal
        // types are found.
        Type? exceptionType = ex?.GetType();
        return exceptionType != null &&
               _filteredExceptionTypes.Contains( exceptionType );
    }
}
