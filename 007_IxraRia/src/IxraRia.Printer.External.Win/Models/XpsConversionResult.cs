/*
 * The shape of the converter worker's JSON report, which XpsToPdfConverter deserializes to read
 * the strategy it used.
 */
namespace IxraRia.Printer.External.Win.Models;

internal enum XpsConversionStrategy
{
    Undefined,
    Direct,
    InlineResources,
    WpfNormalize,
    Image
}

internal struct XpsConversionResult
{
    public bool Succeeded { get; set; }
    public XpsConversionStrategy Strategy { get; set; }
}
