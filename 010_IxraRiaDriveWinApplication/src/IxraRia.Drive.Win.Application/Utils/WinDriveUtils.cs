/*
 * Two helpers for the Windows drive. Win32ProcessToken wraps P/Invoke calls that are meant to be
 * chained: open a process for limited query, open its token for query, then read the token's user
 * SID. Each step returns false with the Win32 error code instead of throwing. WinDriveUtils picks
 * a drive letter: it lists mounted drives as "X:" strings and returns the preferred letter if it
 * is free, or else the highest free letter from Z down to D.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using IxraRia.Common.Extensions;

namespace IxraRia.Drive.Win.Application.Utils;

internal static class Win32ProcessToken
{
    internal const int ErrorInsufficientBuffer = 122;
    internal const uint TokenQueryAccess = 0x0008;
    internal const uint ProcessQueryLimitedInformationAccess = 0x1000;
    internal const int TokenUserInformationClass = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(
        uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle,
        int processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        SafeProcessHandle processHandle,
        uint desiredAccess,
        out SafeAccessTokenHandle tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        SafeAccessTokenHandle tokenHandle,
        int tokenInformationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);

    internal static bool TryOpenProcess(
        int processId,
        out SafeProcessHandle processHandle,
        out int errorCode)
    {
        // On failure the returned handle is invalid rather than null. The error is read right
        // away, because SetLastError = true keeps it only until the next call.
        processHandle = OpenProcess(ProcessQueryLimitedInformationAccess, false, processId);
        if (processHandle.IsInvalid)
        {
            errorCode = Marshal.GetLastWin32Error();
            return false;
        }

        errorCode = 0;
        return true;
    }

    internal static bool TryOpenProcessToken(
        SafeProcessHandle processHandle,
        out SafeAccessTokenHandle tokenHandle,
        out int errorCode)
    {
        if (!OpenProcessToken(processHandle, TokenQueryAccess, out tokenHandle))
        {
            errorCode = Marshal.GetLastWin32Error();
            return false;
        }

        errorCode = 0;
        return true;
    }

    /// <summary>
    /// Uses the two-call pattern. The first call passes a null, zero-length buffer only to learn
    /// the size of the token's user information. The second call fills a buffer of that size.
    /// </summary>
    internal static bool TryGetTokenUserSid(
        SafeAccessTokenHandle tokenHandle,
        out SecurityIdentifier? userSid,
        out int errorCode)
    {
        userSid = null;
        errorCode = 0;

        var requiredLength = 0;
        if (!GetTokenInformation(tokenHandle, TokenUserInformationClass, IntPtr.Zero, 0, out requiredLength))
        {
            errorCode = Marshal.GetLastWin32Error();
            // The probe is expected to fail with ERROR_INSUFFICIENT_BUFFER (122) and report a
            // positive length. Any other error code, or a length of zero or less, ends here with
            // that code.
            if (errorCode != ErrorInsufficientBuffer || requiredLength <= 0)
                return false;
        }

        // Covers a probe that reported success but gave no usable length; errorCode stays 0.
        if (requiredLength <= 0)
            return false;

        var tokenUserBuffer = Marshal.AllocHGlobal(requiredLength);
        try
        {
            if (!GetTokenInformation(
                    tokenHandle,
                    TokenUserInformationClass,
                    tokenUserBuffer,
                    requiredLength,
                    out requiredLength))
            {
                errorCode = Marshal.GetLastWin32Error();
                return false;
            }

            // The token user information begins with a SID-and-attributes pair whose first field
            // is the SID pointer, so the first pointer-sized value is read. That pointer points
            // into the same buffer, so the SecurityIdentifier is built before the buffer is freed.
            var sidPointer = Marshal.ReadIntPtr(tokenUserBuffer);
            if (sidPointer == IntPtr.Zero)
                return false;

            userSid = new SecurityIdentifier(sidPointer);
            errorCode = 0;
            return true;
        }
        finally
        {
            // Frees the buffer on every path once it has been allocated, including the failing
            // second call and the null-SID case.
            Marshal.FreeHGlobal(tokenUserBuffer);
        }
    }
}

public static class WinDriveUtils
{
    public static IReadOnlyCollection<string> GetMountedDriveLetters()
    {
        // DriveInfo names look like "C:\"; trimming gives "C:", the same form built at 240, so
        // membership tests match.
        return DriveInfo.GetDrives()
            .Select(d => EnsureNoTrailingSlash(d.Name))
            .ToList();
    }

    public static string GetAvailableDriveLetter(string preferredDriveLetter)
    {
        // Case-insensitive, so a preferred "r:" matches a mounted "R:".
        var mountedDriveLetters =
            GetMountedDriveLetters().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return GetAvailableDriveLetter(preferredDriveLetter, mountedDriveLetters);
    }

    /// <summary>
    /// Letters compare as "X:" strings, and case sensitivity depends on the set's comparer.
    /// Example: preferred "R:" with C:, D: and R: excluded checks Z: first and returns "Z:". A, B
    /// and C are never offered. If D through Z are all excluded, it throws.
    /// </summary>
    public static string GetAvailableDriveLetter(string preferredDriveLetter, ISet<string> excludedDriveLetters)
    {
        if (!excludedDriveLetters.Contains(preferredDriveLetter))
            return preferredDriveLetter;

        for (var letter = 'Z'; letter >= 'D'; letter--)
        {
            var formatted = $"{letter}:";
            if (!excludedDriveLetters.Contains(formatted))
            {
                return formatted;
            }
        }

        throw new Exception("No drive letters available to mount the drive.");
    }

    private static string EnsureNoTrailingSlash(string path)
    {
        // Strips at most one trailing backslash.
        return path.EndsWith("\\") ? path[..^1] : path;
    }
}
