using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileOpen.Base;

/// <summary>
/// Represents the parameters for an open file operation, including access rights, file mode, and sharing options.
/// </summary>
public record OpenFileContext(
    FileAccess Access,
    FileMode Mode,
    FileAttributes Attributes,
    FileShare Share);
