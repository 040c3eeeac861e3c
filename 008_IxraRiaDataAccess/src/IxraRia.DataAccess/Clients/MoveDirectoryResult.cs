namespace IxraRia.DataAccess.Clients
{
    /// <summary>
    /// Either id array may be null, so check before iterating.
    /// </summary>
    public record MoveDirectoryResult(
        long[]? MovedDocumentIds,
        long[]? NotMovedDocumentIds
    )
    {
        /// <summary>The server's status of the move.</summary>
        public string? Status { get; init; }

        /// <summary>The directory as it is after the move; none when it could not be read back.</summary>
        public Core.Domain.Entities.Directory? Directory { get; init; }
    }
}
