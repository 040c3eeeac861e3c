namespace IxraRia.Presentation.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Platform;

/// <summary>
/// Picks which graphics adapter the app runs its UI on when the
/// machine offers more than one.
///
/// The app takes the first adapter in the order Windows reports them.
/// On an Arm64 machine with more than one adapter, the Qualcomm adapter
/// is skipped.
/// </summary>
public static class AngleAdapterChoice
{
    /// <summary>
    /// Part of the description Windows gives the Qualcomm adapter
    /// ("Qualcomm(R) Adreno(TM) GPU"). On an Arm64 machine it is kept
    /// only when it is the sole adapter.
    /// </summary>
    private const string SkippedOnArm64 = "adreno";

    /// <summary>
    /// Chooses the adapter the app renders on, in the policy's order.
    /// </summary>
    /// <param name="adapters">
    /// The adapters Windows reports for the high performance
    /// preference, in Windows' own order. Empty when the call is not
    /// available.
    /// </param>
    /// <param name="processArchitecture">
    /// RuntimeInformation.ProcessArchitecture. Injected rather than
    /// read from the process so the Arm64 rule is testable on any
    /// machine.
    /// </param>
    public static GraphicsAdapter? Find(
        IReadOnlyList<GraphicsAdapter> adapters,
        Architecture processArchitecture)
    {
        // Windows' order is kept; only the Arm64 rule removes adapters.
        IEnumerable<GraphicsAdapter> candidates =
            processArchitecture == Architecture.Arm64 && adapters.Count > 1
                ? adapters.Where(adapter => !adapter.Description.Contains(
                    SkippedOnArm64,
                    StringComparison.OrdinalIgnoreCase))
                : adapters;

        // Null when the list is empty, or on Arm64 when every adapter matched, e.g. two adapters
        // that both carry the skipped description.
        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// Checks an Avalonia display adapter list for the adapter the app
    /// chose. Avalonia reports the luid as eight bytes in the same
    /// byte order as the LUID struct Windows used, so it reads back to
    /// the same number.
    ///
    /// Returns null when the adapter is not there.
    /// </summary>
    public static int? IndexIn(
        IReadOnlyList<PlatformGraphicsDeviceAdapterDescription> offered,
        GraphicsAdapter chosen)
    {
        for (int index = 0; index < offered.Count; index++)
        {
            byte[]? luid = offered[index].DeviceLuid;

            // Only an eight-byte luid is compared, because ToUInt64 throws on a shorter array. A
            // null or odd-length luid counts as no match instead of an exception.
            if (luid is { Length: 8 }
                && BitConverter.ToUInt64(luid) == chosen.Luid)
            {
                // The first matching entry wins, so a luid listed twice reports the lower index.
                return index;
            }
        }

        return null;
    }
}
