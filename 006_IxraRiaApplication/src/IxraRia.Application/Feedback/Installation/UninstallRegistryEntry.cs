namespace IxraRia.Application.Feedback.Installation;

// Represents one safe snapshot of an HKLM Uninstall key and its nested Burn variables.
public sealed class UninstallRegistryEntry
{
    // HKLM-rooted path of the uninstall key, using the physical branch of its registry view.
    public required string KeyPath { get; init; }

    // Preserves REG_SZ/REG_DWORD/REG_QWORD by its native boxed type; binary values remain byte[].
    public required IReadOnlyDictionary<string, object> Values { get; init; }

    // Populated only for records that contain a variables child key.
    public IReadOnlyDictionary<string, object> Variables { get; init; }
}
