namespace IxraRia.Drive.Win.Application;

/// <summary>
/// Reports whether the Dokan driver library is available.
/// </summary>
internal interface IDokanRuntimeProbe
{
	bool IsDriverLibraryAvailable();
}
