/*
 * Exception type that exposes the path of the node it concerns.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

public sealed class DirectoryChildrenPendingDeletionException : Exception
{
    public string NodePath { get; }
}
