namespace IxraRia.Application.Services;

/// <summary>
/// Value of the <c>StartupApproved\Run</c> registry entry that Windows writes next to an
/// autostart record to enable or disable it.
/// </summary>
internal static class StartupApprovedState
{
	private const byte DisabledFlag = 3;

	/// <summary>
	/// File time (<see cref="DateTime.ToFileTimeUtc"/>) occupying <c>data[4..12]</c>.
	/// </summary>
	private const int FileTimeOffset = 4;

	/// <summary>
	/// byte[0] - flags; bit 0 set means disabled (3 - disabled)
	/// byte[1] - reserved
	/// byte[2] - reserved
	/// byte[3] - reserved
	/// byte[4-11] - the time the flag was last set (file time in UTC)
	/// </summary>
	private const int Length = 12;

	public static bool IsDisabled(byte[]? data)
	{
		return data is { Length: > 0 } && (data[0] & 1) == 1;
	}

	public static byte[] SwitchedOffAt(DateTime moment)
	{
		byte[] value = new byte[Length];
		value[0] = DisabledFlag;
		BitConverter.TryWriteBytes(value.AsSpan(FileTimeOffset), moment.ToFileTimeUtc());
		return value;
	}
}
