using System;
using IxraRia.Drive.Application.Extensions;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Backups
{
	/// <summary>
	/// Version bookkeeping for a single document. Versions are kept by the
	/// <see cref="IDocumentVersionStore"/>.
	/// </summary>
	public sealed class BackupService : IBackupService
	{
		private readonly IxraRia.Common.Logging.ILogger _logger;
		private readonly TempFileChecker _tempFileChecker;
		private readonly IDocumentVersionStore _versionStore;

		/// <summary>
		/// Constructor
		/// </summary>
		public BackupService(
			TempFileChecker tempFileChecker,
			IDocumentVersionStore versionStore,
			IxraRia.Common.Logging.ILogger logger)
		{
			_tempFileChecker = tempFileChecker;
			_versionStore = versionStore;
			_logger = logger;
		}

		/// <summary>
		/// Saves the backup version.
		/// </summary>
		/// <returns>The hex digest of the retained version, or <c>null</c> when none was kept.</returns>
		public string SaveBackup(DocumentNode document)
		{
			try
			{
				// Temp files are not retained as versions; their content is discarded instead (TryDiscardTempContent).
				if (_tempFileChecker.IsTempFile(document))
				{
					return null;
				}

				// Only reached for non-temp documents. A null version is passed back without a log
				// line.
				var version = _versionStore.SetBackupToCurrent(document.LocalId);
				if (version is not null)
				{
					_logger.Trace("Version retained as backup", document.Path, version);
				}

				return version;
			}
			// A full disk is a user condition, not a programming error, so it is only logged as a warning.
			catch (Exception ex) when (ex.IsDiskFull())
			{
				_logger.Warn(ex, "Backup version not retained: disk is full.", document.Path);
				return null;
			}
			catch (Exception ex)
			{
				// Any other failure is swallowed too. Backup never fails the caller, and null only
				// says no version was kept.
				_logger.Error(ex, "Failed to retain the backup version", document.Path);
				return null;
			}
		}

		/// <summary>
		/// Discards the local content of a temp file that left the tree, instead of retaining it as a
		/// permanent version.
		/// </summary>
		/// <returns><c>true</c> when the document was a temp file and its content was discarded.</returns>
		public bool TryDiscardTempContent(DocumentNode document)
		{
			try
			{
				// This is the same check as in SaveBackup, so a document takes either the retain
				// path or the discard path.
				if (!_tempFileChecker.IsTempFile(document))
				{
					return false;
				}

				_versionStore.DiscardContent(document.LocalId);
				_logger.Info("Temp file left the tree, its content is discarded instead of retained", document.Path, document.LocalId);
				return true;
			}
			// A full disk is a user condition, so it is only logged as a warning.
			catch (Exception ex) when (ex.IsDiskFull())
			{
				_logger.Warn(ex, "Temp file content not discarded: disk is full.", document.Path, document.LocalId);
				return false;
			}
			catch (Exception ex)
			{
				// The false result covers both "not a temp file" and "discard failed", and the
				// caller cannot tell them apart.
				_logger.Error(ex, "Failed to discard the content of a temp file", document.Path, document.LocalId);
				return false;
			}
		}
	}
}
