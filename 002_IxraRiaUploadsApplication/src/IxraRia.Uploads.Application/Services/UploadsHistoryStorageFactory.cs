using IxraRia.Application;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Builds the upload history storage created for one user profile (<c>FirmId_UserId</c>), so
/// each profile has its own history sitting next to the rest of the profile data.
/// </summary>
public static class UploadsHistoryStorageFactory
{
	/// <summary>The sub-folder under the profile folder the history lives in.</summary>
	public const string UploadsFolderName = "uploads";

	/// <summary>The history file name within the <see cref="UploadsFolderName"/> sub-folder.</summary>
	public const string HistoryFileName = "history.data";

	/// <summary>
	/// Creates the upload history storage for the process's bound profile. Throws when the user
	/// is not logged in.
	/// </summary>
	public static UploadHistoryStorage Create(IUserInfo userInfo)
	{
		ArgumentNullException.ThrowIfNull(userInfo);
		// Throws when IsLoggedIn is false.
		ObjectExceptionExtensions.ThrowIfArgumentIs(userInfo.IsLoggedIn, false);

		// The key combines the firm and the user id, so each user of each firm gets a separate
		// history.
		var profileKey = ApplicationContext.FirmUserStorage.ProfileKey(
			userInfo.Firm, userInfo.UserId.Value.ToString());

		// Gives {profile folder}/uploads/history.data. The pre-4.10 migration moves files to this
		// same path, so renaming the folder or file changes where migrated histories land.
		return Create(HistoryFilePath(ApplicationContext.FirmUserStorage.RootFolder, profileKey));
	}

	/// <summary>The history file of the signed-in user's profile.</summary>
	public static string HistoryFilePath(IUserInfo userInfo) =>
		HistoryFilePath(ApplicationContext.FirmUserStorage.RootFolder,
			ApplicationContext.FirmUserStorage.ProfileKey(userInfo.Firm, userInfo.UserId.Value.ToString()));

	/// <summary>
	/// The history file of the user profile under <paramref name="firmUserRootFolder"/> — the
	/// per-instance root, i.e. <see cref="FirmUserStorage.RootFolder"/>.
	/// </summary>
	public static string HistoryFilePath(string firmUserRootFolder, string profileKey) =>
		ApplicationContext.FirmUserStorage.ProfileFolder(firmUserRootFolder, profileKey)
			.Combine(UploadsFolderName, HistoryFileName);

	/// <summary>
	/// Creates the upload history storage file at the given path, with its journal beside it. Used by
	/// the bound profile; the data file's folder is created if missing.
	/// </summary>
	public static UploadHistoryStorage Create(string dataFilePath)
	{
		// The storage and its journal both use this path, so the folder must exist before either
		// is created.
		Directory.CreateDirectory(Path.GetDirectoryName(dataFilePath)!);
		return new UploadHistoryStorage(dataFilePath, new UploadHistoryJournal(dataFilePath));
	}
}
