using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DataAccess.Clients;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Presentation.DesignTime;
using IxraRia.Presentation.ViewModels.MultiFileUpload;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// Design-time data for the folder pickers: a small hard-coded folder tree wired to a stand-in directory source, so
/// the picker's lazy loading and the folder view-models' self-actions all run in the IDE without the app services.
/// </summary>
public static class FolderPickerDesignData
{
    /// <summary>
    /// Account id shared by the sample folders.
    /// </summary>
    private const long AccountId = 1;

    /// <summary>
    /// Parent id whose children never load, showing the per-branch loading placeholder permanently.
    /// </summary>
    private const long PendingChildParentId = 500;

    /// <summary>
    /// Parent id whose children always fail to load, showing the per-branch error placeholder permanently.
    /// </summary>
    private const long FailingChildParentId = 600;

    /// <summary>
    /// Builds the sample folders: the first top-level folder expanded, the "Payroll" branch expanded with children
    /// that never load, the "Invoices" branch expanded with children that fail to load, and the "Signed Documents"
    /// folder in rename mode.
    /// </summary>
    /// <returns>The sample top-level folders.</returns>
    private static ObservableCollection<FolderTreeItemViewModel> BuildFolders()
    {
        var directoryClient = new SampleDirectoryClient();
        var context = new FolderTreeContext(
            directoryClient,
            new DesignSynchronousDispatcher(),
            AccountId,
            new FolderEditSession());
        var folders = new ObservableCollection<FolderTreeItemViewModel>();

        foreach (var folder in directoryClient.TopLevel)
        {
            folders.Add(FolderNodeViewModel.ForExisting(context, folder, [], folders));
        }

        // expand the first branch and the two placeholder branches to show the nested state
        var first = folders.FirstOrDefault() as FolderNodeViewModel;
        if (first is not null)
        {
            first.IsExpanded = true;
        }

        var payroll = folders.OfType<FolderNodeViewModel>().FirstOrDefault(node => node.Id == PendingChildParentId);
        if (payroll is not null)
        {
            payroll.IsExpanded = true;
        }

        var invoices = folders.OfType<FolderNodeViewModel>().FirstOrDefault(node => node.Id == FailingChildParentId);
        if (invoices is not null)
        {
            invoices.IsExpanded = true;
        }

        // enter edit mode on one branch to show the in-row rename editor
        var signedDocuments = folders.OfType<FolderNodeViewModel>().FirstOrDefault(node => node.Name == "Signed Documents");
        if (signedDocuments is not null)
        {
            signedDocuments.BeginRenameCommand.Execute().Subscribe();
        }

        return folders;
    }

    /// <summary>
    /// Creates a sample folder.
    /// </summary>
    /// <param name="id">The folder id.</param>
    /// <param name="parentId">The parent folder id.</param>
    /// <param name="name">The folder name.</param>
    /// <param name="access">The client access right.</param>
    /// <param name="childCount">The number of child folders.</param>
    /// <returns>The sample folder.</returns>
    private static Directory Folder(
        long id,
        long? parentId,
        string name,
        FolderClientAccess access,
        int childCount) =>
        new()
        {
            Id = id,
            ParentId = parentId,
            AccountId = AccountId,
            Name = name,
            DirectoryClientAccess = access,
            DirectoriesCount = childCount
        };

    /// <summary>
    /// Gets the sample folder picker's folders.
    /// </summary>
    public static ObservableCollection<FolderTreeItemViewModel> Folders { get; } = BuildFolders();

    /// <summary>
    /// Gets sample folders holding only the load-error row, to preview its retry state in the designer.
    /// </summary>
    public static ObservableCollection<FolderTreeItemViewModel> ErrorFolders { get; } =
        [new FolderLoadErrorViewModel()];

    /// <summary>
    /// Gets a no-op command for previewing the picker's "New folder…" row in the designer.
    /// </summary>
    public static ICommand NewFolderCommand { get; } = ReactiveCommand.Create(() => { });

    /// <summary>
    /// Gets a disabled command for previewing the "New folder…" row's disabled state in the designer.
    /// </summary>
    public static ICommand DisabledNewFolderCommand { get; } = ReactiveCommand.Create(() => { }, Observable.Return(false));

    /// <summary>
    /// A stand-in directory source: a fixed folder tree, with a branch stuck pending and a branch failing, to show
    /// the picker's placeholder rows in the preview.
    /// </summary>
    private sealed class SampleDirectoryClient : IDirectoryClient
    {
        /// <summary>
        /// Sample directories keyed by parent id; parents without an entry have no children.
        /// </summary>
        private readonly Dictionary<long, List<Directory>> _childrenByParent;

        /// <summary>
        /// Gets the sample top-level folders.
        /// </summary>
        public IReadOnlyList<Directory> TopLevel { get; }

        public Task<List<Directory>> GetDirectories(
            long accountId,
            long parentId,
            bool forceUpdate = false,
            CancellationToken cancellationToken = default)
        {
            // never completes, so the branch stays in its loading state
            if (parentId == PendingChildParentId)
            {
                return new TaskCompletionSource<List<Directory>>().Task;
            }

            // completes with an error, so the branch stays in its error state
            if (parentId == FailingChildParentId)
            {
                return Task.FromException<List<Directory>>(
                    new InvalidOperationException("Design-time load failure."));
            }

            return Task.FromResult(_childrenByParent.GetValueOrDefault(parentId) ?? []);
        }

        // the picker never touches these; unused stubs to satisfy the interface
        public Task<Directory> GetRoot(long accountId) => throw new NotSupportedException();

        public Task<Directory> Get(long accountId, long id, bool forceUpdate = false) => throw new NotSupportedException();

        public Task<Directory> Create(long accountId, long parentId, string name, string? clientAccessRight = null) => throw new NotSupportedException();

        public Task<MoveDirectoryResult> Move(long accountId, long id, long? newAccountId, long newParentId) => throw new NotSupportedException();

        public Task<Directory> Rename(long accountId, long parentId, long id, string newName) => throw new NotSupportedException();

        public Task Delete(long accountId, long id) => throw new NotSupportedException();

        /// <summary>
        /// Initializes a new instance of the <see cref="SampleDirectoryClient"/> class.
        /// </summary>
        public SampleDirectoryClient()
        {
            _childrenByParent = new Dictionary<long, List<Directory>>
            {
                [100] =
                [
                    Folder(110, 100, "2024", FolderClientAccess.ReadWrite, 0),
                    Folder(120, 100, "2025", FolderClientAccess.ReadWrite, 1)
                ],
                [120] = [Folder(121, 120, "Amendments", FolderClientAccess.ReadWrite, 0)],
                [200] =
                [
                    Folder(210, 200, "Q1", FolderClientAccess.NoAccess, 0),
                    Folder(220, 200, "Q2", FolderClientAccess.NoAccess, 0)
                ]
            };

            TopLevel =
            [
                Folder(100, null, "Tax Returns", FolderClientAccess.ReadWrite, 2),
                Folder(200, null, "Bank Statements", FolderClientAccess.NoAccess, 2),
                Folder(300, null, "Signed Documents", FolderClientAccess.ReadWrite, 0),

                // a long name, to preview truncation
                Folder(400, null, "Archive of prior-year returns, correspondence and supporting workpapers", FolderClientAccess.NoAccess, 0),

                // folders whose branch loads stay pending / fail, to preview the placeholder rows
                Folder(PendingChildParentId, null, "Payroll", FolderClientAccess.ReadWrite, 1),
                Folder(FailingChildParentId, null, "Invoices", FolderClientAccess.ReadWrite, 1)
            ];
        }
    }
}
