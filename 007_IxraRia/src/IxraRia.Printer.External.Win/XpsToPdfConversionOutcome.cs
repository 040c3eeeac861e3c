/*
 * The results that XpsToPdfConverter.Convert hands back to its caller.
 */
namespace IxraRia.Printer.External.Win;

public enum XpsToPdfConversionOutcome
{
    Converted,
    Failed,
    TimedOut
}
