using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.Versions;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

public readonly record struct DocumentContentReadResult(int BytesRead, long ContentLength, bool ContentExists);

/// <summary>
/// Per-document holder of the side-file that absorbs writes (the "staging") and the on-disk file the in-memory node
/// implementations read and write through. Both node implementations delegate their content to an instance of this
/// class. It owns the staging lifecycle entirely: creation, seeding, handle lifetime and content detachment.
/// </summary>
[Localizable( false )]
[SuppressMessage( "ReSharper", "ConvertToUsingDeclaration" )]
#pragma warning disable S1066 // Mergeable if statements
public class DocumentContentStore
{
	private const int  BlobReadBufferSize     = 0x10000;
	private const long LogFileSizeThreshold   = 100L << 20;
	private const int  UnbufferedStreamBufferSize = 1;
	private readonly string _logicalPath;
	private readonly ILogger _logger;

	public DocumentContentStore( string logicalPath, ILogger logger )
	{
		ArgumentException.ThrowIfNullOrEmpty( logicalPath );
		ArgumentNullException.ThrowIfNull( logger );
		_logicalPath = logicalPath;
		_logger      = logger;
	}

	private VersionStagingHandle? _staging;
	private FileStream?           _stagingStream;
	private bool                  _hasUnsavedContent;

	/// <summary>
	/// Byte ranges written by the user since the staging diff was created. <c>null</c> when the staging holds the
	/// whole content (a new document, a fully streamed upload, or content read back from the repository).
	/// </summary>
	private WrittenRangeMap? _writtenRanges;

	public bool HasUnsavedContent => _hasUnsavedContent;

	/// <summary>Whether a staging file is attached: content is being written.</summary>
	public bool HasStaging => _staging != null;

	public bool HasStagedDiff => _writtenRanges != null;

	/// <summary>
	/// Compares staged content to that of <paramref name="comparandPath" />. Short-circuits without reading
	/// anything when the staging is absent or the file lengths differ.
	/// </summary>
	/// <param name="comparandPath">Path to the file the staged content must match in order to be identical.</param>
	public bool StagedContentMatches( string comparandPath )
	{
		if ( _staging is null )
			return false;

		var stagingPath = _staging.Value.StagingPath;

		if ( ( !File.Exists( stagingPath ) ) || ( !File.Exists( comparandPath ) ) )
			return false;

		if ( new FileInfo( stagingPath ).Length != new FileInfo( comparandPath ).Length )
			return false;

		try
		{
			return HaveSameContent( GetStagingStream(), comparandPath );
		}
		catch ( IOException ex )
		{
			_logger.Warn( ex, "Failed to compare staged content", _logicalPath );
			return false;
		}
	}

	/// <summary>
	/// Takes ownership of a staging file. If the staging file already exists it is adopted as holding unsaved
	/// content; otherwise it is created and optionally seeded with <paramref name="seedFromPath" />.
	/// </summary>
	/// <param name="staging">The staging file to take ownership of. May already exist.</param>
	/// <param name="seedFromPath">
	/// Path of the local file providing the initial content, if any.
	/// </param>
	public void AdoptStaging( VersionStagingHandle staging, string? seedFromPath )
	{
		if ( _staging != null )
		{
			throw new InvalidOperationException( $"Content of '{_logicalPath}' is already staged." );
		}

		if ( File.Exists( staging.StagingPath ) )
		{
			_staging           = staging;
			_hasUnsavedContent = true;
		}
		else
		{
			Directory.CreateDirectory( Path.GetDirectoryName( staging.StagingPath )! );

			if ( !String.IsNullOrEmpty( seedFromPath ) && File.Exists( seedFromPath ) )
			{
				SeedStagingFrom( seedFromPath, staging.StagingPath );
			}
			else
			{
				File.Create( staging.StagingPath ).Dispose(); // Staging a zero-length file
			}

			_staging           = staging;
			_hasUnsavedContent = false;
		}
	}

	/// <summary>
	/// Hands over staging that already holds the complete new content, such as a converter's output, marking it
	/// for upload.
	/// </summary>
	public void AdoptStagingAsReplacement( VersionStagingHandle staging )
	{
		AdoptStaging( staging, null );
		_hasUnsavedContent = true; // The content differs from the server even if it never was local
	}

	/// <summary>
	/// Adopts <paramref name="staging" /> as a diff overlaid on a version of <paramref name="contentSize" />
	/// bytes. Only the bytes the user writes are held in the diff; the rest is read from the version.
	/// </summary>
	public void AdoptStagingAsDiff( VersionStagingHandle staging, long contentSize )
	{
		if ( contentSize < 0 )
			throw new ArgumentOutOfRangeException( nameof(contentSize) );

		if ( _staging != null )
		{
			throw new InvalidOperationException( $"Content of '{_logicalPath}' is already staged." );
		}

		Directory.CreateDirectory( Path.GetDirectoryName( staging.StagingPath )! );

		// Only the length is set; bytes not yet written are never taken from the diff.
		using ( var diff = new FileStream( staging.StagingPath, FileMode.Create, FileAccess.Write, FileShare.None ) )
		{
			diff.SetLength( contentSize );
		}

		_staging           = staging;
		_writtenRanges     = new WrittenRangeMap();
		_hasUnsavedContent = false;
	}

	/// <summary>
	/// Whether a diff has been written at the given position: such bytes must be read locally
	/// rather than fetched. Always false when the staging holds the whole content.
	/// </summary>
	public bool DiffCovers( long position, int length )
	{
		return _writtenRanges?.Covers( position, length ) ?? false;
	}

	/// <summary>
	/// Applies the staging diff over <paramref name="buffer" />, which holds <paramref name="bytesFromBase" /> bytes
	/// of the version read at <paramref name="position" />, and returns how many bytes of the buffer are content.
	/// </summary>
	public int OverlayDiff( long position, byte[] buffer, int bytesFromBase )
	{
		ArgumentNullException.ThrowIfNull( buffer );

		if ( bytesFromBase < 0 )
			throw new ArgumentOutOfRangeException( nameof(bytesFromBase) );

		if ( _writtenRanges == null ) // The staging file holds the whole content
			return bytesFromBase;

		var overlaidLength = (int)( FilledEnd( position, buffer.Length, position + bytesFromBase ) - position );

		if ( overlaidLength <= 0 )
			return 0; // The read starts beyond the end of the content

		OverlayFromStaging( GetStagingStream(), _writtenRanges, position, buffer, overlaidLength );
		return overlaidLength;
	}

	/// <summary>
	/// Fills every unwritten byte of the staged diff with the matching bytes of the version at
	/// <paramref name="basePath" />, making the staged content complete.
	/// </summary>
	public void BackfillFrom( string basePath )
	{
		if ( _writtenRanges == null )
			return;

		using ( var baseStream = OpenVersionReadStream( basePath ) )
		{
			StagedDiffBackfill.Fill( GetStagingStream(), baseStream, _writtenRanges );
		}

		_writtenRanges = null; // The staged content is complete now; the diff map must never apply again
	}

	/// <summary>
	/// Detaches a staged diff together with the byte ranges the user wrote into it. Returns <c>null</c> when no
	/// diff is staged.
	/// </summary>
	public (VersionStagingHandle staging, IReadOnlyList<ByteRange> writtenRanges)? DetachStagedDiff()
	{
		if ( _staging == null || _writtenRanges == null )
			return null;

		var ranges = _writtenRanges.Ranges.ToList();
		var staging = DetachStaging()!.Value;

		return ( staging, ranges );
	}

	/// <summary>
	/// Re-attaches a diff captured by <see cref="DetachStagedDiff" /> to this document. The inverse of that detach:
	/// the handle and byte ranges it hands back together form a whole diff again.
	/// </summary>
	public void ReadoptStagedDiff( VersionStagingHandle staging,
		IReadOnlyList<ByteRange> writtenRanges )
	{
		ArgumentNullException.ThrowIfNull( writtenRanges );

		if ( _staging != null )
		{
			throw new InvalidOperationException( $"Content of '{_logicalPath}' is already staged." );
		}

		_staging           = staging;
		_writtenRanges     = WrittenRangeMap.From( writtenRanges );
		_hasUnsavedContent = true; // A diff is a local edit on its way to upload.
	}

	/// <summary>
	/// Resizes the staging file. Returns the new content size.
	/// </summary>
	public long Resize( long newSize )
	{
		var stream = GetStagingStream();
		var oldSize = stream.Length;

		if ( oldSize != newSize )
		{
			stream.SetLength( newSize ); // to make the file smaller or larger.
			_hasUnsavedContent = true;

			if ( newSize > oldSize )
				_writtenRanges?.Add( oldSize, newSize - oldSize ); // Growing counts as written - the zero fill must reach the server
			else
				_writtenRanges?.Truncate( newSize );
		}

		return stream.Length;
	}

	/// <summary>
	/// Writes <paramref name="buffer" /> at <paramref name="position" /> into the staging file (growing it as needed).
	/// Returns the new content size.
	/// </summary>
	public long Write( long position, byte[] buffer )
	{
		var stream         = GetStagingStream();
		var oldSize        = stream.Length;
		var requiredLength = checked( position + buffer.Length );

		if ( requiredLength > oldSize )
		{
			stream.SetLength( requiredLength );
			_hasUnsavedContent = true;

			if ( _writtenRanges != null )
			{
				// Writing past the end of the file makes the filesystem fill the gap with null bytes, that gap must be
				// stored in the diff too, or the upload would leave it as stale content.
				_writtenRanges.Add( oldSize, requiredLength - oldSize );
			}
		}

		stream.Seek( position, SeekOrigin.Begin );
		stream.Write( buffer, 0, buffer.Length );

		if ( buffer.Length != 0 )
		{
			_hasUnsavedContent = true;
			_writtenRanges?.Add( position, buffer.Length );
		}

		return stream.Length;
	}

	/// <summary>
	/// Reads from the staging file when content is staged, otherwise from the on-disk source as a cheap pass-through.
	/// </summary>
	public DocumentContentReadResult Read( string sourcePath, long position, byte[] buffer )
	{
		if ( _writtenRanges != null )
			return ReadDiff( sourcePath, position, buffer );

		if ( _staging != null )
			return CreateReadResult( GetStagingStream(), position, buffer );

		if ( File.Exists( sourcePath ) )
		{
			using ( var versionStream = OpenVersionReadStream( sourcePath ) )
			{
				return CreateReadResult( versionStream, position, buffer );
			}
		}

		return new DocumentContentReadResult( 0, 0, ContentExists: false );
	}

	/// <summary>
	/// Closes the staging stream but keeps the staging (and any unsaved content in it) attached; the stream is
	/// reopened on next access.
	/// </summary>
	public void ReleaseStagingHandle()
	{
		_stagingStream?.Dispose();
		_stagingStream = null;
	}

	/// <summary>
	/// Closes the staging stream and hands the staging handle over to the caller, clearing the unsaved-content flag
	/// and any diff ranges.
	/// </summary>
	public VersionStagingHandle? DetachStaging()
	{
		var staging = _staging;

		ReleaseStagingHandle();

		_staging           = null;
		_hasUnsavedContent = false;
		_writtenRanges     = null;

		return staging;
	}


	private static DocumentContentReadResult CreateReadResult( Stream stream, long position, byte[] buffer )
	{
		var bytesRead = ReadFromStream( stream, position, buffer );
		return new DocumentContentReadResult( bytesRead, stream.Length, ContentExists: true );
	}

	private static int ReadFromStream( Stream stream, long position, Span<byte> buffer )
	{
		stream.Seek( position, SeekOrigin.Begin );
		return stream.Read( buffer );
	}

	/// <summary>
	/// Replaces every byte of <paramref name="buffer" />, which holds the version content, with the user's staged copy
	/// wherever the user wrote a byte, so a read mid-edit reflects the edit.
	/// </summary>
	private static void OverlayFromStaging( Stream stagingStream, WrittenRangeMap writtenRanges, long position,
		byte[] buffer, int length )
	{
		foreach ( var range in writtenRanges.Intersect( position, length ) )
		{
			stagingStream.Seek( range.Offset, SeekOrigin.Begin );
			stagingStream.ReadExactly( buffer, (int)( range.Offset - position ), (int)range.Length );
		}
	}

	/// <summary>
	/// Opens a version or diff file for reading with a large buffer.
	/// </summary>
	private static FileStream OpenVersionReadStream( string versionPath )
	{
		return new FileStream( versionPath, FileMode.Open, FileAccess.Read, FileShare.Read, BlobReadBufferSize );
	}

	/// <summary>
	/// Reads both streams chunk by chunk and compares them, end to end.
	/// </summary>
	private static bool HaveSameContent( Stream left, string rightPath )
	{
		using var right = new FileStream( rightPath, FileMode.Open, FileAccess.Read, FileShare.Read );

		left.Seek( 0, SeekOrigin.Begin );

		var leftBuffer  = new byte[ BlobReadBufferSize ];
		var rightBuffer = new byte[ BlobReadBufferSize ];

		while ( true )
		{
			var leftRead  = left.ReadAtLeast( leftBuffer, leftBuffer.Length, throwOnEndOfStream: false );
			var rightRead = right.ReadAtLeast( rightBuffer, rightBuffer.Length, throwOnEndOfStream: false );

			if ( leftRead != rightRead )
				return false;

			if ( leftRead == 0 )
				return true;

			if ( !leftBuffer.AsSpan( 0, leftRead ).SequenceEqual( rightBuffer.AsSpan( 0, rightRead ) ) )
				return false;
		}
	}

	/// <summary>
	/// Copies the seed into the staging place and makes it writable. The seed file is typically read-only, and copy
	/// operations inherit that attribute even when they are asked to overwrite. Logged at info above
	/// LogFileSizeThreshold and at trace otherwise.
	/// </summary>
	private void SeedStagingFrom( string seedFromPath, string stagingPath )
	{
		File.Copy( seedFromPath, stagingPath, overwrite: true );

		var attributes = File.GetAttributes( stagingPath );

		if ( attributes.HasFlag( FileAttributes.ReadOnly ) )
		{
			File.SetAttributes( stagingPath, attributes & ~FileAttributes.ReadOnly );
		}

		var fileSize = new FileInfo( seedFromPath ).Length;

		if ( fileSize > LogFileSizeThreshold )
		{
			_logger.Info( "Version copied into staging", _logicalPath, fileSize.FormatFileSizeForLog(),
				callerName: nameof(SeedStagingFrom) );
		}
		else
		{
			_logger.Trace( "Version copied into staging", _logicalPath, fileSize.FormatFileSizeForLog() );
		}
	}

	/// <summary>
	/// Reads a staged diff. The diff is complete only where the user has written, so each requested byte is read
	/// from the staging or from the version, and the answer is shortened at the first byte neither holds.
	/// </summary>
	/// <returns>A <see cref="DocumentContentReadResult" /> containing the number of bytes read and quantity of the entire file's length.</returns>
	private DocumentContentReadResult ReadDiff( string sourcePath, long position, byte[] buffer )
	{
		var   stagingStream = GetStagingStream();
		var contentSize     = stagingStream.Length;
		var   length        = (int)Math.Max( 0, Math.Min( buffer.Length, contentSize - position ) );

		if ( length == 0 )
			return new DocumentContentReadResult( 0, contentSize, ContentExists: true );

		// Where the requested range is not wholly written by the user, the version supplies the base content and
		// the written bytes are overlaid on it.
		if ( !DiffCovers( position, length ) )
		{
			if ( !File.Exists( sourcePath ) )
			{
				// No version holds the unwritten bytes.
				return new DocumentContentReadResult( 0, contentSize, ContentExists: false );
			}

			using ( var versionStream = OpenVersionReadStream( sourcePath ) )
			{
				var fromVersion = ReadFromStream( versionStream, position, buffer.AsSpan( 0, length ) );

				// A version shorter than what the user wrote ends the content at its own end, or at the end of
				// anything the user wrote past it - the gap in between is never the version's to fill.
				length = (int)( FilledEnd( position, length, position + fromVersion ) - position );

				if ( length == 0 )
					return new DocumentContentReadResult( 0, contentSize, ContentExists: true );
			}
		}

		OverlayFromStaging( stagingStream, _writtenRanges!, position, buffer, length );
		return new DocumentContentReadResult( length, contentSize, ContentExists: true );
	}

	private long FilledEnd( long position, int length, long baseEnd )
	{
		var filledEnd = baseEnd;

		foreach ( var range in _writtenRanges!.Intersect( position, length ) )
		{
			if ( range.Offset > filledEnd )
				break; // A gap no write revealed; nothing past it continues the content

			filledEnd = Math.Max( filledEnd, range.End );
		}

		return filledEnd;
	}

	private FileStream GetStagingStream()
	{
		if ( _staging == null )
		{
			throw new InvalidOperationException( $"Content of '{_logicalPath}' is not staged." );
		}

		if ( _stagingStream != null )
			return _stagingStream;

		var stagingPath = _staging.Value.StagingPath;

		if ( !File.Exists( stagingPath ) )
		{
			throw new FileNotFoundException( $"Staged content is missing for '{_logicalPath}'.", stagingPath );
		}

		_stagingStream = new FileStream( stagingPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read,
			UnbufferedStreamBufferSize );
		return _stagingStream;
	}
}
#pragma warning restore S1066 // Mergeable if statements
