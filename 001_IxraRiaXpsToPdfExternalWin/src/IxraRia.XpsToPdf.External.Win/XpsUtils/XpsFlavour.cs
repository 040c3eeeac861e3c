namespace IxraRia.XpsToPdf.External.Win.XpsUtils
{
    /// <summary>
    /// XPS variant, identified by the package's fixedrepresentation relationship (see XpsPackageInspector).
    /// </summary>
    internal enum XpsFlavour
    {
        Unknown,

        /// <summary>Microsoft XPS (http://schemas.microsoft.com/xps/2005/06), as written by mxdwdrv.dll.</summary>
        LegacyXps,

        /// <summary>OpenXPS (ECMA-388, http://schemas.openxps.org/oxps/v1.0).</summary>
        OpenXps
    }
}
