/*
 * Returns a string fingerprint for the current device.
 */
namespace IxraRia.Application.Interfaces;

public interface IDeviceFingerprintService
{
    string GetFingerprint();
}
