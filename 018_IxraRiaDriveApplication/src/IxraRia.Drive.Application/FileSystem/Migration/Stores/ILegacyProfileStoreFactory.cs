namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// Builds the disk stores of one legacy profile, rooted at its folders in the firm-user layout.
/// </summary>
public interface ILegacyProfileStoreFactory
{
    LegacyProfileStores Create(string firm, string userId);
}
