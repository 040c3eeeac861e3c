using System.Text;

namespace IxraRia.XpsToPdf.External.Win.Printing
{
    /// <summary>
    /// Job-level print ticket settings read from an XPS package by LegacyXpsPrintTicketReader, for diagnostics.
    /// Option names are the local names of the print schema keywords (e.g. "ISOA4", "Landscape").
    /// </summary>
    internal sealed class PrintTicketSummary
    {
        public string? PrinterDriver { get; set; }

        public string? MediaSize { get; set; }

        public int? MediaSizeWidthMicrons { get; set; }

        public int? MediaSizeHeightMicrons { get; set; }

        public string? Orientation { get; set; }

        public string? OutputColor { get; set; }

        public int? DeviceBitsPerPixel { get; set; }

        public string? Resolution { get; set; }

        public int? ResolutionDpiX { get; set; }

        public int? ResolutionDpiY { get; set; }

        public string? Collate { get; set; }

        public string? FontSubstitution { get; set; }

        public string? RenderingIntent { get; set; }

        public string? ColorManagement { get; set; }

        public int? Copies { get; set; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            Append(builder, "driver", PrinterDriver);
            Append(builder, "mediaSize", MediaSize);
            if (MediaSizeWidthMicrons != null || MediaSizeHeightMicrons != null)
            {
                Append(builder, "mediaSizeMicrons", $"{MediaSizeWidthMicrons?.ToString() ?? "?"}x{MediaSizeHeightMicrons?.ToString() ?? "?"}");
            }

            Append(builder, "orientation", Orientation);
            Append(builder, "outputColor", OutputColor);
            Append(builder, "deviceBitsPerPixel", DeviceBitsPerPixel?.ToString());
            Append(builder, "resolution", Resolution);
            if (ResolutionDpiX != null || ResolutionDpiY != null)
            {
                Append(builder, "resolutionDpi", $"{ResolutionDpiX?.ToString() ?? "?"}x{ResolutionDpiY?.ToString() ?? "?"}");
            }

            Append(builder, "collate", Collate);
            Append(builder, "fontSubstitution", FontSubstitution);
            Append(builder, "renderingIntent", RenderingIntent);
            Append(builder, "colorManagement", ColorManagement);
            Append(builder, "copies", Copies?.ToString());
            return builder.ToString();
        }

        private static void Append(StringBuilder builder, string name, string? value)
        {
            if (value == null)
                return;

            if (builder.Length > 0)
                builder.Append(", ");
            builder.Append(name).Append('=').Append(value);
        }
    }
}
