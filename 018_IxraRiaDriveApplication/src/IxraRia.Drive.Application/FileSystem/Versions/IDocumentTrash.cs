namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// The local trash of documents dropped from the tree (see <see cref="DocumentTrash"/>).
/// </summary>
public interface IDocumentTrash
{
    void Add(Guid localId, string pathAtDelete, TrashReason reason);
    bool Contains(Guid localId);
    TrashedDocument? Find(Guid localId);
    void Remove(Guid localId);
    IReadOnlyList<TrashedDocument> GetAll();
    DateTimeOffset? LastRecordedAt(TrashReason reason);
}
