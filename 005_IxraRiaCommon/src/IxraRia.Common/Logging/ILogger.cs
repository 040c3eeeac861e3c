/*
 * Declares the logging surface: level checks, message methods for each level, and header and
 * section formatting helpers. Most methods take up to four optional values. Each value has a
 * matching CallerArgumentExpression parameter, so the compiler passes the source text of the
 * argument supplied. CallerMemberName passes the name of the calling member. Callers normally
 * leave these name parameters unset, because passing them replaces what the compiler would fill
 * in. Two internal interfaces at the end expose the current Sentry limits and a byte snapshot of
 * the Sentry throttle state. They are visible only inside this assembly and any friend assemblies.
 */
using System.Runtime.CompilerServices;

namespace IxraRia.Common.Logging;

public interface ILogger
{
    /// <summary>
    /// These level flags let a caller check a level before building expensive arguments.
    /// </summary>
    bool IsTraceEnabled { get; }
    bool IsDebugEnabled { get; }

    /// <summary>
    /// Unlike the other levels, Trace takes a params array, so no argument names are captured.
    /// </summary>
    void Trace(string message, params object[] args);
    /// <summary>
    /// The limitCollections and flush parameters come after the caller-info parameters, so in
    /// practice they are set by name. Setting them positionally would mean overriding the
    /// compiler-filled names.
    /// </summary>
    void Info(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "", bool limitCollections = true, bool flush = false);
    /// <summary>
    /// This overload has no message parameter; only the values and their compiler-filled names are
    /// passed.
    /// </summary>
    void InfoCallerName(object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "", bool limitCollections = true);
    void Debug(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    void DebugCallerName(object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    /// <summary>
    /// A call with just an exception and a message binds to this overload.
    /// </summary>
    void Warn(Exception exception, string message);
    void Warn(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    /// <summary>
    /// Here var1 has no default, which keeps this overload distinct from the two-argument Warn
    /// above.
    /// </summary>
    void Warn(Exception exception, string message, object var1, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    void Error(Exception exception, string message);
    void Error(Exception exception, string message, object var1, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    /// <summary>
    /// Because var1 is required, no Error overload takes only a message string.
    /// </summary>
    void Error(string message, object var1, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    void Fatal(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    /// <summary>
    /// Fatal takes the exception first, and all of its values are optional.
    /// </summary>
    void Fatal(Exception ex, string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");

    #region throttling protection

    /// <summary>
    /// DebugStack takes a deepness that defaults to 10.
    /// </summary>
    void DebugStack(int deepness = 10);
    /// <summary>
    /// A call passing only an exception binds to this overload.
    /// </summary>
    void Error(Exception exception);

    #endregion throttling protection

    #region log formatting

    /// <summary>
    /// The header text comes first; the values and their captured names follow.
    /// </summary>
    void InfoHeader(string header, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    void InfoSection(string section, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    /// <summary>
    /// For the error formatting helpers, the exception comes right after the header or section
    /// text.
    /// </summary>
    void ErrorHeader(string header, Exception exception, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");
    void ErrorSection(string section, Exception exception, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression("var1")] string? var1Name = null, [CallerArgumentExpression("var2")] string? var2Name = null, [CallerArgumentExpression("var3")] string? var3Name = null, [CallerArgumentExpression("var4")] string? var4Name = null, [CallerMemberName] string callerName = "");

    #endregion log formatting
}

/// <summary>
/// Exposes the current Sentry limits.
/// </summary>
internal interface ISentryLimitsSource
{
    /// <summary>
    /// Returns the SentryLimits currently in force.
    /// </summary>
    SentryLimits Current { get; }
}

/// <summary>
/// Offers a snapshot of the Sentry throttle state.
/// </summary>
internal interface ISentryThrottleSnapshotSource
{
    /// <summary>
    /// Returns the throttle state as a byte array.
    /// </summary>
    byte[] TakeSnapshot();
}
