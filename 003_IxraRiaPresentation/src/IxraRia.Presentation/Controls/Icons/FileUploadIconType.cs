/*
 * Two enums whose Description attributes carry lowercase text keys: IconStyle names a platform
 * style, and FileIconType names a file-type icon with Unknown as the zero default.
 */
using System.ComponentModel;

namespace IxraRia.Presentation.Controls.Icons;

public enum IconStyle
{
    [Description("")] None = 0,
    [Description("windows")] Windows = 1,
    [Description("macos")] MacOs = 2
}

public enum FileIconType
{
    [Description("svg_unknown")] Unknown = 0,
    /// <summary>
    /// Members after Unknown take implicit values counting up from one, so reordering them changes
    /// their numbers.
    /// </summary>
    [Description("svg_pdf")] FilePdf,
    [Description("svg_xls")] FileXls,
    [Description("svg_xlsx")] FileXlsx,
    [Description("svg_png")] FilePng,
    [Description("svg_jpg")] FileJpg,
    [Description("svg_jpeg")] FileJpeg,
    [Description("svg_doc")] FileDoc,
    [Description("svg_docx")] FileDocx,
    [Description("svg_ppt")] FilePpt
}
