using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using IxraRia.Common.Extensions;

namespace IxraRia.Common.Logging;

/// <summary>
/// Thin wrapper around <see cref="ILogger"/> that bakes the caller name and named variables into
/// each log message, sanitizes the output and offers header/section formatting helpers.
/// </summary>
internal class Logger : ILogger
{
	private readonly Microsoft.Extensions.Logging.ILogger _logger;
	/// <summary>
	/// Shared by all Logger instances, so whatever it keeps applies across every category.
	/// </summary>
	private static readonly TextSanitizer TextSanitizer = new();

	private const string HeaderBorder = "================================================================================================";
	private const string SectionBorder = "------------------------------------------------------------------------------------------------";
	private const int SectionIndent = 4;

	/// <summary>
	/// Initializes a new instance of the <see cref="Logger"/> class.
	/// </summary>
	/// <param name="logger">
	/// The underlying logger, created by the logger factory installed by
	/// <see cref="LogManager"/>.
	/// </param>
	public Logger(Microsoft.Extensions.Logging.ILogger logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Gets a value indicating whether trace-level logging is enabled for this logger.
	/// </summary>
	public bool IsTraceEnabled
	{
		get { return _logger.IsEnabled(LogLevel.Trace); }
	}

	/// <summary>
	/// Gets a value indicating whether debug-level logging is enabled for this logger.
	/// </summary>
	public bool IsDebugEnabled
	{
		get { return _logger.IsEnabled(LogLevel.Debug); }
	}

	/// <summary>
	/// Writes a trace-level message. The arguments are appended to the message, separated
	/// by semicolons, and the result is sanitized.
	/// </summary>
	public void Trace(string message, params object[] args)
	{
		// Checked before any formatting so disabled trace calls build no strings.
		if (!_logger.IsEnabled(LogLevel.Trace))
			return;

		// With no args the message still gets a trailing ". ", e.g. "Loaded. ".
		var formattedArgs = string.Join("; ", args.Select(ObjectLoggingExtensions.QuotesIfString));
		_logger.LogTrace(TextSanitizer.Process($"{message}. {formattedArgs}"));
	}

	/// <summary>
	/// Writes an information-level message with named up to 4 arguments.
	/// </summary>
	/// <param name="flush">
	/// The line must be in the log file when the call returns. The file sinks of <see cref="SerilogConfigurator"/>
	/// are unbuffered and write every line through as it is logged, so a flushed line needs no further step.
	/// </param>
	public void Info(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "", bool limitCollections = true, bool flush = false)
	{
		// flush is not handed on; per its parameter note the file sinks already write each line
		// through.
		Log(LogLevel.Information, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName, limitCollections: limitCollections);
	}

	/// <summary>
	/// Writes an information-level message with caller name as message and named arguments up to four.
	/// </summary>
	public void InfoCallerName(object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "", bool limitCollections = true)
	{
		// The empty message makes PrependSpaceIfNotEmpty add nothing, giving "Caller] [x: ...]".
		Info(string.Empty, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName, limitCollections);
	}

	/// <summary>
	/// Writes a debug-level message with named up to 4 arguments.
	/// </summary>
	public void Debug(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Debug, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName, limitCollections: true);
	}

	/// <summary>
	/// Writes a debug-level message with caller name as message and named arguments up to four.
	/// </summary>
	public void DebugCallerName(object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Debug(string.Empty, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName);
	}

	/// <summary>
	/// Writes a warning with an exception.
	/// </summary>
	public void Warn(Exception exception, string message)
	{
		// The exception is passed as well as quoted in the text, so sinks still receive its stack
		// trace.
		_logger.LogWarning(exception, $"{message} - {exception.Message}");
	}

	/// <summary>
	/// Writes the chain of calling methods from the application's own code at debug level.
	/// </summary>
	public void DebugStack(int deepness = 10)
	{
		// Frames outside the IxraRia namespaces and state-machine MoveNext frames are skipped, and
		// deepness counts only the frames kept; the output reads like "Run<-Main<-]".
		var stackTrace = new StackTrace();
		var callChain = new StringBuilder();
		var count = 0;

		// Skip the current frame
		for (var i = 1; i < stackTrace.FrameCount; i++)
		{
			var frame = stackTrace.GetFrame(i);
			if (frame == null)
				break;

			var method = frame.GetMethod();
			if (method != null && IsUserCode(method))
			{
				string methodName = method.Name;
				callChain.Append(methodName);
				callChain.Append("<-");

				if (++count >= deepness)
					break;
			}
		}

		callChain.Append(']');

		// Frame 1 is the method that called DebugStack.
		var callerName = stackTrace.GetFrame(1)?.GetMethod()?.Name ?? "Unknown";
		Log(LogLevel.Debug, callChain.ToString(), null, null, null, null, null, null, null, null, null, callerName, limitCollections: true);

		Debug(callChain.ToString(), callerName: "DebugStack");
	}

	/// <summary>
	/// Writes an error with an exception.
	/// </summary>
	public void Error(Exception exception)
	{
		_logger.LogError(exception, exception.Message);
	}

	/// <summary>
	/// Writes a warning with a message and optional named arguments.
	/// </summary>
	/// <param name="callerName">The name of the calling method.</param>
	/// <param name="message">The message to log.</param>
	/// <param name="var1">First additional value.</param>
	/// <param name="var2">Second additional value.</param>
	/// <param name="var3">Third additional value.</param>
	/// <param name="var4">Fourth additional value.</param>
	/// <param name="var1Name">Name of <paramref name="var1"/>.</param>
	/// <param name="var2Name">Name of <paramref name="var2"/>.</param>
	/// <param name="var3Name">Name of <paramref name="var3"/>.</param>
	/// <param name="var4Name">Name of <paramref name="var4"/>.</param>
	public void Warn(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Warning, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName);
	}

	/// <summary>
	/// Writes a warning with exception, message, and optional named arguments.
	/// </summary>
	/// <param name="exception">The exception to log.</param>
	/// <param name="message">The message to log.</param>
	/// <param name="var1">First additional value.</param>
	/// <param name="var2">Second additional value.</param>
	/// <param name="var3">Third additional value.</param>
	/// <param name="var4">Fourth additional value.</param>
	/// <param name="var1Name">Name of <paramref name="var1"/>.</param>
	/// <param name="var2Name">Name of <paramref name="var2"/>.</param>
	/// <param name="var3Name">Name of <paramref name="var3"/>.</param>
	/// <param name="var4Name">Name of <paramref name="var4"/>.</param>
	/// <param name="callerName">The name of the calling method.</param>
	public void Warn(Exception exception, string message, object var1, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Warning, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, exception, callerName);
	}

	/// <summary>
	/// Writes an error with an exception and message.
	/// </summary>
	public void Error(Exception exception, string message)
	{
		// With a null exception the text ends in " - " with nothing after it.
		_logger.LogError(exception, $"{message} - {exception?.Message}");
	}

	/// <summary>
	/// Writes an error with an exception, message, and optional named arguments.
	/// </summary>
	/// <param name="callerName">The name of the calling method.</param>
	public void Error(Exception exception, string message, object var1, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Error, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, exception, callerName);
	}

	/// <summary>
	/// Writes an error with message and optional named arguments.
	/// </summary>
	/// <param name="callerName">The name of the calling method.</param>
	public void Error(string message, object var1, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Error, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName);
	}

	/// <summary>
	/// Writes a critical error message with optional named arguments.
	/// </summary>
	/// <param name="callerName">The name of the calling method.</param>
	public void Fatal(string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Critical, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName);
	}

	/// <summary>
	/// Writes a critical exception with message and optional named arguments.
	/// </summary>
	/// <param name="callerName">The name of the calling method.</param>
	public void Fatal(Exception exception, string message, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null, [CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null, [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Log(LogLevel.Critical, message, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, exception, callerName);
	}

	/// <summary>
	/// Writes a log event through the underlying <see cref="ILogger"/>. The message is prefixed
	/// with the caller name and followed by the named variables (see <see cref="FormatLogString"/>).
	/// </summary>
	private void Log(LogLevel logLevel, string message, object? var1, object? var2, object? var3, object? var4, string? var1Name, string? var2Name, string? var3Name, string? var4Name, Exception? exception = null, [CallerMemberName] string callerName = "", bool limitCollections = true)
	{
		// Resulting shape: "Load] done [count: ...]"; the "]" closes the caller prefix, and an
		// empty message adds no space.
		var formattedMessage = FormatLogString($"{callerName}]{message.PrependSpaceIfNotEmpty()}", var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, limitCollections);

		_logger.Log(logLevel, exception, formattedMessage);
	}

	/// <summary>
	/// Appends the variable dump to the caller/message segment, then sanitizes the complete result.
	/// </summary>
	/// <param name="message">The caller-name/message segment (see <see cref="Log"/>).</param>
	/// <param name="var1"></param>
	/// <param name="var2"></param>
	/// <param name="var3"></param>
	/// <param name="var4"></param>
	/// <param name="var1Name"></param>
	/// <param name="var2Name"></param>
	/// <param name="var3Name"></param>
	/// <param name="var4Name"></param>
	/// <param name="limitCollections">Limit collections.</param>
	/// <returns>The final sanitized message.</returns>
	private string FormatLogString(string message, object? var1, object? var2, object? var3, object? var4, string? var1Name, string? var2Name, string? var3Name, string? var4Name, bool limitCollections = true)
	{
		var formattedMessage = new StringBuilder();
		formattedMessage.Append($"{message}");

		AddDataInfo(formattedMessage, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, limitCollections);

		// Sanitizing after assembly means variable names and values pass through the sanitizer
		// too, not just the message.
		return TextSanitizer.Process(formattedMessage.ToString());
	}

	/// <summary>
	/// Appends the up-to-four <c>Name: Value</c> variable pairs after the message, in brackets.
	/// </summary>
	/// <remarks>
	/// Only pairs whose name is present are written; nothing is appended when the first
	/// variable has no name.
	/// </remarks>
	private void AddDataInfo(StringBuilder formattedMessage, object? var1, object? var2, object? var3, object? var4,
		string? var1Name, string? var2Name, string? var3Name, string? var4Name)
	{
		AddDataInfo(formattedMessage, var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, true);
	}

	private void AddDataInfo(StringBuilder formattedMessage, object? var1, object? var2, object? var3, object? var4,
		string? var1Name, string? var2Name, string? var3Name, string? var4Name, bool limitCollections)
	{
		// Length of the previously rendered pair including its separator; zero marks that no pair
		// has been written yet.
		var lastLineLength = 0;

		void AppendNamedVariable(string? varName, object? var)
		{
			// A skipped pair leaves the length untouched, so the next pair's separator depends on
			// the last pair actually written.
			if (varName == null)
				return;

			var variable = FormatNamedVariable(lastLineLength, varName, var, limitCollections);
			formattedMessage.Append(variable);
			lastLineLength = variable.Length;
		}

		try
		{
			// The names come from CallerArgumentExpression and are null only for omitted
			// arguments; when var1 is omitted, named var2 to var4 are not written either.
			if (var1Name == null)
			{
				return;
			}

			formattedMessage.Append(" [");

			AppendNamedVariable(var1Name, var1);
			AppendNamedVariable(var2Name, var2);
			AppendNamedVariable(var3Name, var3);
			AppendNamedVariable(var4Name, var4);
		}
		finally
		{
			// The closing bracket is written only when the opening one was, and also when
			// formatting a value throws.
			if (var1Name != null)
				formattedMessage.Append(']');
		}
	}

	/// <summary>
	/// Renders one <c>Name: Value</c> pair, with a separator depending on the length of the
	/// previously rendered pair.
	/// </summary>
	/// <param name="previousItemLength">Character count of the most recently rendered variable, or zero when none was rendered yet.</param>
	/// <param name="varName">Variable name as it appears in the message.</param>
	/// <param name="var">Variable value.</param>
	internal static string FormatNamedVariable(int previousItemLength, string varName, object? var) =>
		string.Format(
			SeparatorSegment(previousItemLength),
			varName,
			var.ToLogString(true));

	private static string FormatNamedVariable(int previousItemLength, string varName, object? var, bool limitCollections) =>
		string.Format(
			SeparatorSegment(previousItemLength),
			varName,
			var.ToLogString(limitCollections));

	/// <summary>
	/// Format of a pair: no separator for a zero previous length, a line break for a previous
	/// rendering of 5000 characters or more, <c>", "</c> for anything in between.
	/// </summary>
	internal static string SeparatorSegment(int previousItemLength) =>
		previousItemLength == 0
			? "{0}: {1}"
			: previousItemLength >= 5000
				? "\n{0}: {1}"
				: ", {0}: {1}";

	/// <summary>
	/// MoveNext is excluded so async and iterator state machines do not appear as separate
	/// call-chain entries.
	/// </summary>
	private bool IsUserCode(MethodBase? method) => method?.DeclaringType?.Namespace?.StartsWith("IxraRia") is true && method?.Name != "MoveNext";

	public void InfoHeader(string header, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null,
		[CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
		[CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Info(BuildHeaderBlock(header), var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName);
	}

	public void InfoSection(string section, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null,
		[CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
	    [CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
	    // Here the variables are folded into the section line and pairs with a null value are
	    // dropped; Info then gets no variables, so no trailing bracket follows.
	    var sectionContent = FormatSectionContent(section, var1, var1Name, var2, var2Name, var3, var3Name, var4, var4Name);
		Info(BuildSectionBlock(sectionContent), callerName: callerName);
	}

	public void ErrorHeader(string header, Exception exception, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null,
		[CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
		[CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		Error(exception, BuildHeaderBlock(header), var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName);
	}

	public void ErrorSection(string section, Exception exception, object? var1 = null, object? var2 = null, object? var3 = null, object? var4 = null,
		[CallerArgumentExpression(nameof(var1))] string? var1Name = null, [CallerArgumentExpression(nameof(var2))] string? var2Name = null,
		[CallerArgumentExpression(nameof(var3))] string? var3Name = null, [CallerArgumentExpression(nameof(var4))] string? var4Name = null, [CallerMemberName] string callerName = "")
	{
		// Unlike InfoSection, the variables end up in the trailing bracket after the block, and
		// null values are still written.
		Error(exception, BuildSectionBlock(section), var1, var2, var3, var4, var1Name, var2Name, var3Name, var4Name, callerName: callerName);
	}

	private static string BuildHeaderBlock(string header)
	{
		// The leading empty line puts the first border on its own line after the "Caller] "
		// prefix.
		var lines = new[] { string.Empty, HeaderBorder, CenterText(header.ToUpperInvariant(), HeaderBorder.Length), HeaderBorder };
		return string.Join(Environment.NewLine, lines);
	}

	private static string BuildSectionBlock(string sectionContent)
	{
		// Only the first line is indented; line breaks inside the content start at column zero.
		var indent = new string(' ', SectionIndent); // leading 4 spaces
		var lines = new[] { string.Empty, SectionBorder, indent + sectionContent, SectionBorder };
		return string.Join(Environment.NewLine, lines);
	}

	private static string FormatSectionContent(string text, object? var1 = null, string? var1Name = null, object? var2 = null, string? var2Name = null, object? var3 = null,
		string? var3Name = null, object? var4 = null, string? var4Name = null)
	{
		// The null-forgiving operators only silence the tuple types; the Where removes the null
		// entries.
		var nameValues = new List<(string Name, object Value)>
		{
			(var1Name!, var1!), (var2Name!, var2!), (var3Name!, var3!), (var4Name!, var4!)
		}.Where(x => x.Name != null && x.Value != null).ToList();

		var contextString = nameValues.Count != 0
			? " [" + string.Join(", ", nameValues.Select(v => v.Name + ": " + v.Value?.ToString()?.QuotesIfString())) + "]"
			: string.Empty;

		return text + ":" + contextString;
	}

	private static string CenterText(string text, int width)
	{
		text = text.Trim();
		if (text.Length >= width) return text;
		// Odd leftover space goes to the right: width 11 and "ABCD" give 3 leading and 4 trailing
		// spaces; text at or over the width is returned trimmed but unpadded.
		var lead = (width - text.Length) / 2;
		var trail = width - text.Length - lead;
		return new string(' ', lead) + text + new string(' ', trail);
	}
}
