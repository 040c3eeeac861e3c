using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Uploads.Application.Services.Migration;

/// <summary>
/// Moves pre-4.10 upload histories from the shared <c>uploads</c> folder into their user profile
/// folders. Reads the shared folder directly, never through the profile layout, so it is
/// independent of any profile being bound. Safe to call on every start.
/// </summary>
public sealed class UploadHistoryPre4_10MigrationService : IUploadHistoryPre4_10MigrationService
{
	/// <summary>
	/// The profile key is whatever precedes this suffix; text after it, such as a journal
	/// extension, is carried over to the new file name.
	/// </summary>
	private const string LegacyFileSuffix = "-upload-history.data";

	private readonly UploadHistoryRoots _roots;
	private readonly ILogger _logger = LogManager.GetLogger();

	public UploadHistoryPre4_10MigrationService(UploadHistoryRoots roots)
	{
		ArgumentNullException.ThrowIfNull(roots);
		_roots = roots;
	}

	/// <inheritdoc />
	public void RunIfNeeded()
	{
		IReadOnlyList<IGrouping<string, LegacyFile>> profiles;
		try
		{
			// When discovery fails nothing has moved, so the next start tries again.
			profiles = DiscoverProfiles();
		}
		catch (Exception e)
		{
			_logger.Error(e, "Failed to look for pre-4.10 upload history files",
				_roots.LegacyFolder);
			return;
		}

		foreach (var profile in profiles)
		{
			try
			{
				// Each profile is migrated on its own, so a failure leaves the other profiles'
				// files to migrate.
				MigrateProfile(profile.Key, profile.ToList());
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to migrate a pre-4.10 upload history",
					profile.Key);
			}
		}
	}

	/// <summary>
	/// The legacy files grouped by profile key, when the profile key opens the file name as
	/// <c>{profileKey}-upload-history.data</c>; anything else in the folder is ignored.
	/// </summary>
	private IReadOnlyList<IGrouping<string, LegacyFile>> DiscoverProfiles()
	{
		if (!Directory.Exists(_roots.LegacyFolder))
			return [];

		return Directory.EnumerateFiles(_roots.LegacyFolder)
			.Select(path => new LegacyFile(path, Path.GetFileName(path)))
			.Select(file => (File: file, Divide: file.Name.IndexOf(LegacyFileSuffix, StringComparison.OrdinalIgnoreCase)))
			.Where(match => match.Divide > 0)
			.GroupBy(match => match.File.Name[..match.Divide], match => match.File, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	private void MigrateProfile(string profileKey, IReadOnlyList<LegacyFile> files)
	{
		var historyFilePath = UploadsHistoryStorageFactory.HistoryFilePath(_roots.FirmUserRootFolder, profileKey);

		// File.Move does not create the target folder.
		Directory.CreateDirectory(Path.GetDirectoryName(historyFilePath)!);

		var moved = 0;
		foreach (var file in files)
		{
			// For key "42_7", "42_7-upload-history.data.journal" gives ".journal" and moves to
			// ".../uploads/history.data.journal".
			var categorySuffix = file.Name[(profileKey.Length + LegacyFileSuffix.Length)..];
			if (TryMove(file.Path, historyFilePath + categorySuffix))
				moved++;
		}

		if (moved > 0)
			_logger.Info("Migrated a pre-4.10 upload history", profileKey, moved,
				historyFilePath);
	}

	/// <summary>
	/// Moves the legacy file into place; keeps the history in the shared folder when the user profile
	/// folder already carries one from a newer run.
	/// </summary>
	private bool TryMove(string sourcePath, string targetPath)
	{
		// A skipped file stays in the shared folder, so this warning repeats on every start.
		if (File.Exists(targetPath))
		{
			_logger.Warn("An upload history already exists at the new location; the pre-4.10 file is left where it is",
				sourcePath, targetPath);
			return false;
		}

		File.Move(sourcePath, targetPath);
		return true;
	}

	private readonly record struct LegacyFile(string Path, string Name);
}
