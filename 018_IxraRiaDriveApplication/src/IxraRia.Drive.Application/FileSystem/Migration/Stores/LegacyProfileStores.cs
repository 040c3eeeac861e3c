using IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// The disk stores rooted at a <em>legacy</em> profile's folders, grouped for the
/// migration components. Built by <see cref="ILegacyProfileStoreFactory"/>.
/// </summary>
public sealed record LegacyProfileStores(
    IDocumentVersionStore VersionStore,
    ILocalChangeRepository ChangeRepository,
    ITreeIdentitySnapshotStore SnapshotStore);
