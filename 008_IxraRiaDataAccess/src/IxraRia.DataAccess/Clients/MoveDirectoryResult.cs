namespace IxraRia.DataAccess.Clients
{
    public record MoveDirectoryResult(
        long[]? MovedDocumentIds,
        long[]? NotMovedDocumentIds
    );
}
