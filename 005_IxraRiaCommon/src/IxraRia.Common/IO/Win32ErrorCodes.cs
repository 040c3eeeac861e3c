namespace IxraRia.Common.IO;

/// <summary>
/// Reads the Win32 error code an I/O failure carries.
/// </summary>
public static class Win32ErrorCodes
{
    private const int FacilityWin32Mask = unchecked((int)0xFFFF0000);
    private const int FacilityWin32 = unchecked((int)0x80070000);

    /// <returns>The Win32 error code of the exception's HRESULT; <see langword="null"/> when it carries none.</returns>
    public static int? Of(IOException exception)
    {
        var hResult = exception.HResult;
        return (hResult & FacilityWin32Mask) == FacilityWin32 ? hResult & 0xFFFF : null;
    }
}
