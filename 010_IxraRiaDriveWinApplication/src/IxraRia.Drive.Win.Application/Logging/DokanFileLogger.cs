/*
 * Adapts Dokan's logging interface onto the application's shared logger. Each level method first
 * formats the message with its arguments through FormatWith. It then passes the stored prefix and
 * the formatted text to the same-named level of one logger, taken from LogManager when the
 * instance is created.
 */
using DokanNet.Logging;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Win.Application.Logging;

/// <summary>
///     Basic logging wrapper.
///     This class is NOT thread-safe!
/// </summary>
public class DokanFileLogger : DokanNet.Logging.ILogger
{
    private readonly string prefix;
    private readonly IxraRia.Common.Logging.ILogger _logger = LogManager.GetLogger();

    public DokanFileLogger(string prefix = "")
    {
        this.prefix = prefix;
    }

    /// <summary>
    /// Tells Dokan that debug output is off, yet Debug below still forwards anything passed to it.
    /// </summary>
    public bool DebugEnabled => false;

    public void Debug(string messageFormat, params object[] args)
    {
        var message = messageFormat.FormatWith(args);
        _logger.Debug(prefix, message);
    }

    public void Info(string messageFormat, params object[] args)
    {
        var message = messageFormat.FormatWith(args);
        _logger.Info(prefix, message);
    }


    public void Warn(string messageFormat, params object[] args)
    {
        var message = messageFormat.FormatWith(args);
        _logger.Warn(prefix, message);
    }

    public void Error(string messageFormat, params object[] args)
    {
        var message = messageFormat.FormatWith(args);
        _logger.Error(prefix, message);
    }

    public void Fatal(string messageFormat, params object[] args)
    {
        var message = messageFormat.FormatWith(args);
        _logger.Fatal(prefix, message);
    }
}
