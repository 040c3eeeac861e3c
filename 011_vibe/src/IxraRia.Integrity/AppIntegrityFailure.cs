/*
 * Records why an integrity check failed, optionally with the file path and the exception, and
 * formats that as one readable sentence.
 */
using System;
using System.Text;

namespace IxraRia.Integrity;

public sealed record AppIntegrityFailure(AppIntegrityFailureReason Reason, string? Path, Exception? Exception = null)
{
    public static AppIntegrityFailure Create(AppIntegrityFailureReason reason, Exception? exception = null) => new(reason, null, exception);
    public static AppIntegrityFailure Create(AppIntegrityFailureReason reason, string path, Exception? exception = null) => new(reason, path, exception);

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append($"{Reason}");
        if (Path is not null)
            sb.Append($": {Path}");
        if (Exception is not null)
        {
            // With path lib/a.dll and an IOException the result reads "Unreadable: lib/a.dll.
            // Exception: IOException : <message>." once the closing period is added.
            sb.Append($". Exception: {Exception.GetType().Name} : {Exception.Message}");
        }
        
        sb.Append('.');
        return sb.ToString();
    }
}
