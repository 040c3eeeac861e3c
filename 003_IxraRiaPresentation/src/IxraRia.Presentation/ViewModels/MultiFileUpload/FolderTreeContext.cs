using IxraRia.DataAccess.Interfaces;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>The shared services and account a folder tree's nodes all run against.</summary>
public sealed record FolderTreeContext(IDirectoryClient DirectoryClient, IDispatcher Dispatcher, long AccountId,
    FolderEditSession EditSession);
