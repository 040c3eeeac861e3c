/*
 * Serves the diagnostic store's recorded logging exceptions to RPC callers, converting each stored
 * exception and its inner-exception chain into generated message objects. GetLoggingExceptions
 * refuses with an Unavailable status while the store is disabled; otherwise it maps every entry
 * through the recursive MapExceptionInfo.
 */
using System.Diagnostics.CodeAnalysis;
using Grpc.Core;
using IxraRia.Common.Logging.Diagnostics;
using IxraRia.External.RpcServer.Generated;

namespace IxraRia.External.RpcServer.RpcHandlers;

internal class DiagnosticLoggingExceptionsHandler(IDiagnosticLoggingStore store) : IRpcHandler
{
    public LoggingExceptionInfo[] GetLoggingExceptions()
    {
        if (!store.IsEnabled)
        {
            throw new RpcException(new Status(StatusCode.Unavailable, "Diagnostics logging is disabled"));
        }

        var exceptions = store.GetAll()
            .Select(MapExceptionInfo)
            .OfType<LoggingExceptionInfo>()
            .ToArray();
        
        return exceptions;
    }

    [return:NotNullIfNotNull(nameof(exception))]
    private LoggingExceptionInfo? MapExceptionInfo(LoggingException? exception)
    {
        if (exception == null)
        {
            return null;
        }

        var exceptionInfo = new LoggingExceptionInfo
        {
            CategoryName = exception.CategoryName,
            LogLevel = exception.LogLevel,
            Type = exception.Type,
            Message = exception.Message
        };
        
        // StackTrace and InnerException are assigned only when present, so absent values leave
        // those fields unset.
        if (exception.StackTrace != null)
        {
            exceptionInfo.StackTrace = exception.StackTrace;
        }
        
        // Recursion goes as deep as the inner-exception chain, ending when an inner exception is
        // null.
        var innerException = MapExceptionInfo(exception.InnerException);

        if (innerException != null)
        {
            exceptionInfo.InnerException = innerException;
        }

        return exceptionInfo;
    }
}
