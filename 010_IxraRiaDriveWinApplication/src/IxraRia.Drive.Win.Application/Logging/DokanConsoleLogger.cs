using DokanNet.Logging;

namespace IxraRia.Drive.Win.Application.Logging;

/// <summary>
///     Basic logging wrapper.
///     This class is NOT thread-safe!
/// </summary>
public class DokanConsoleLogger(string prefix = "") : ILogger
{
    /// <summary>
    /// Debug output is always reported as enabled. Each method joins the prefix into the format
    /// string, so braces in the prefix or message are parsed as format items against args.
    /// </summary>
    public bool DebugEnabled => true;

    // ReSharper disable once AssignInterpolatedStringToCharOrString
    public void Debug(string message, params object[] args) => Console.WriteLine($"{prefix}DEBUG: " + message, args);

    // ReSharper disable once AssignInterpolatedStringToCharOrString
    public void Info(string message, params object[] args) => Console.WriteLine($"{prefix}INFO: " + message, args);

    // ReSharper disable once AssignInterpolatedStringToCharOrString
    public void Warn(string message, params object[] args) => Console.WriteLine($"{prefix}WARN: " + message, args);

    // ReSharper disable once AssignInterpolatedStringToCharOrString
    public void Error(string message, params object[] args) => Console.WriteLine($"{prefix}ERROR: " + message, args);

    // ReSharper disable once AssignInterpolatedStringToCharOrString
    public void Fatal(string message, params object[] args) => Console.WriteLine($"{prefix}FATAL: " + message, args);
}
