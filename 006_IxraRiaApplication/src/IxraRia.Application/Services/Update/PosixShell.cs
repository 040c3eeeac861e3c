using System.ComponentModel;

namespace IxraRia.Application.Services.Update;

/// <summary>
/// Makes a value safe to embed in a POSIX shell script. This matters for generated update scripts
/// because bundles and temp files can carry apostrophes or shell metacharacters in their names.
/// </summary>
internal static class PosixShell
{
    // Single quotes make everything inside them literal except the quote itself, which has to
    // close the string to be escaped. Breaking out and back in with '\'' is the standard idiom.
    [Localizable(false)]
    public static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
