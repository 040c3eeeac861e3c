namespace IxraRia.XpsToPdf.External.Win.Models
{
    /// <summary>
    /// The path through which the PDF was produced.
    /// Names and order match IxraRia.Printer.External.Win.Models.XpsConversionStrategy, which reads the report.
    /// </summary>
    internal enum XpsConversionStrategy
    {
        Undefined,
        Direct,
        InlineResources,
        WpfNormalize,
        Image
    }

    /// <summary>
    /// Outcome of one conversion; written as the JSON report (<c>--out-report</c>) that the app reads
    /// into IxraRia.Printer.External.Win.Models.XpsConversionResult.
    /// </summary>
    internal struct XpsConversionResult
    {
        public bool Succeeded { get; set; }
        public XpsConversionStrategy Strategy { get; set; }

        public static XpsConversionResult Failure => new XpsConversionResult
        {
            Succeeded = false,
            Strategy = XpsConversionStrategy.Undefined
        };

        public static XpsConversionResult ForStrategy(XpsConversionStrategy strategy) => new XpsConversionResult
        {
            Succeeded = true,
            Strategy = strategy
        };
    }
}
