/*
 * Categories attached to an integrity failure; Program reports AssemblyLoad and Unknown.
 */
namespace IxraRia.Integrity;

public enum AppIntegrityFailureReason
{
    Unknown,
    AssemblyLoad,
    Missing,
    Modified,
    Unreadable,
}
