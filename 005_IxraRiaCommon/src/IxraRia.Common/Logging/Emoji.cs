/*
 * Single-character constants for checked, warning and error marks.
 */
namespace IxraRia.Common.Logging
{
    public static class Emoji
    {
        public const char Checked = '✅';
        public const char Warning = '⚠';//U+26A0
        public const char Error = '❌';
    }
}
