/*
 * Document contract adding a blob reference, timestamps and a size to IFile.
 */
namespace IxraRia.Core.Domain.Entities.Base;

public interface IDocument : IFile
{
	string? BlobSignedId { get; set; }
	DateTime? CreatedAt { get; set; }
	DateTime? UpdatedAt { get; set; }
	long Size { get; set; }
}
