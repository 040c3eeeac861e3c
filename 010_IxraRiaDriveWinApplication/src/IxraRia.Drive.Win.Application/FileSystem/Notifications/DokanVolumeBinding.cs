using System;
using DokanNet;

namespace IxraRia.Drive.Win.Application.FileSystem.Notifications;

/// <summary>
/// Holds the instance of the mounted volume. The change notification has to wait for it: the
/// very first listing scan runs while the volume is still being created, so the scan cannot be
/// announced at that moment.
/// </summary>
public sealed class DokanVolumeBinding
{
    /// <summary>
    /// The field is volatile, so a Bind or Unbind on one thread is visible to readers on other
    /// threads without a lock.
    /// </summary>
    private volatile DokanInstance? _instance;

    public DokanInstance? Current => _instance;

    public void Bind(DokanInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        _instance = instance;
    }

    /// <summary>
    /// After this, Current is null, and callers must skip the announcement.
    /// </summary>
    public void Unbind() => _instance = null;
}
