/*
 * Thin adapter that splits remote upload work between two clients. Blob content goes through the
 * upload client, and document records are created through the document client. Arguments pass
 * through unchanged.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Uploads-specific remote storage implementation
/// </summary>
public sealed class UploadsRemoteStorage : IUploadsRemoteStorage
{
	private readonly IUploadClient _uploadClient;
	private readonly IDocumentClient _documentClient;

	public UploadsRemoteStorage(IUploadClient uploadClient, IDocumentClient documentClient)
	{
		_uploadClient = uploadClient;
		_documentClient = documentClient;
	}

	public Task<UploadBlobResult> UploadBlob(
		string blobContentPath,
		string fileName,
		IProgress<int> progress,
		CancellationToken cancellationToken = default)
	{
		return _uploadClient.UploadBlob(blobContentPath, fileName, progress, cancellationToken);
	}

	public Task<Document> CreateDocument(
		long accountId,
		long directoryId,
		string documentName,
		string blobId,
		bool isESigned)
	{
		// The fields are packed into CreateDocumentArgs in the same order. This call takes no
		// cancellation token, unlike UploadBlob.
		return _documentClient.Create(new CreateDocumentArgs(
			accountId,
			directoryId,
			documentName,
			blobId,
			isESigned));
	}
}
