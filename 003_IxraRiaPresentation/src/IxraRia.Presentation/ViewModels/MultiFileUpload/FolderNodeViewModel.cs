using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using IxraRia.Application.Exceptions;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Utils;

namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>
/// A folder row in the picker's tree — either an existing folder or an inline-name draft that
/// has not been committed to the server yet. Existing rows own a lazy child list, so the tree
/// only loads a folder's level when the node is first expanded.
/// </summary>
public sealed class FolderNodeViewModel : FolderTreeItemViewModel, IInlineEditViewModel
{
    private readonly FolderTreeContext _context;

    /// <summary>
    /// IDs of the ancestor folders, excluding the node's own ID — the path prefix needed to
    /// scroll this node into view.
    /// </summary>
    private readonly IReadOnlyList<long> _parentPathIds;

    /// <summary>The collection that owns this node — removed from it when a new-folder draft is cancelled.</summary>
    private readonly ObservableCollection<FolderTreeItemViewModel> _siblings;

    /// <summary>
    /// The ID of the folder that a new-folder draft is created inside, remembered from the row
    /// the draft was started in.
    /// </summary>
    private readonly long _draftParentId;

    private Directory? _directory;

    /// <summary>
    /// A new-folder draft's client access, resolved by the tree from the row it was started in.
    /// Null when none was supplied; <c>ClientAccess</c> then falls back to editable by client.
    /// </summary>
    private FolderClientAccess? _draftParentAccess;

    private string _name;
    private bool _isExpanded;
    private bool _isLoading;
    private bool _childrenLoaded;
    private Task? _loadChildrenTask;
    private readonly ILogger _logger = LogManager.GetLogger();

    private bool _isEditing;
    private string _editName = string.Empty;
    private string? _editError;

    private FolderNodeViewModel(FolderTreeContext context, Directory? directory, long draftParentId, IReadOnlyList<long> parentPathIds,
        ObservableCollection<FolderTreeItemViewModel> siblings)
    {
        _context = context;
        _directory = directory;
        _draftParentId = draftParentId;
        _parentPathIds = parentPathIds;
        _siblings = siblings;
        _name = directory?.Name ?? string.Empty;

        // Existing folders with subfolders start with one skeleton row, so the row shows an
        // expander before anything is fetched; the first successful load clears it. Drafts and
        // empty folders start with no children.
        Children = directory is { DirectoriesCount: > 0 }
            ? [new FolderSkeletonViewModel()]
            : [];

        BeginRenameCommand = ReactiveCommand.Create(BeginRename);
        BeginCreateSubfolderCommand = ReactiveCommand.CreateFromTask(BeginCreateSubfolderAsync);
        CommitEditCommand = ReactiveCommand.CreateFromTask(CommitEditAsync, this.WhenAnyValue(x => x.IsEditing));
        CancelEditCommand = ReactiveCommand.Create(CancelEdit, this.WhenAnyValue(x => x.IsEditing));
    }

    /// <summary>
    /// The directory this node represents. Only meaningful for rows that came from the server:
    /// a draft (see <see cref="IsDraft"/>) has none until its name is committed. Reading this on
    /// a draft is a programming error, so it throws instead of forcing every caller to guard.
    /// </summary>
    public Directory Directory => _directory
        ?? throw new InvalidOperationException("Draft folder has not been created yet.");

    /// <summary>
    /// True for an inline-name draft: a new folder that has not been created on the server yet,
    /// so it has no directory ID. Committing its name performs that first create.
    /// </summary>
    public bool IsDraft => _directory == null;

    /// <summary>The directory's ID; a draft has no ID yet and reports 0.</summary>
    public long Id => _directory?.Id ?? 0;

    /// <summary>Automation id for this row's expander toggle.</summary>
    public override string ExpanderAutomationId => $"folderExpander_{Id}";

    /// <summary>The account this node's folder tree was loaded for.</summary>
    public long AccountId => _context.AccountId;

    /// <summary>The directory's name; empty for a draft until committed.</summary>
    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    /// <summary>
    /// The access mode used when this node's folder is applied as a destination. Existing nodes
    /// carry it on the directory itself; a draft uses the access supplied when it was created
    /// and falls back to the client-editable default when none was.
    /// </summary>
    public FolderClientAccess ClientAccess => _directory?.DirectoryClientAccess
        ?? _draftParentAccess ?? FolderClientAccess.ReadWrite;

    /// <summary>
    /// This node's directory ID (when it has one) followed by its ancestor IDs, nearest ancestor
    /// first — the path a tree needs to expand its way down and scroll this node into view.
    /// </summary>
    public IReadOnlyList<long> PathIds => _directory == null
        ? _parentPathIds
        : [_directory.Id, .._parentPathIds];
    public ObservableCollection<FolderTreeItemViewModel> Children { get; }

    /// <summary>True while a subfolder fetch is in flight.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    /// <summary>
    /// True while this row's name is being edited inline, replacing the read-only display.
    /// Entering or leaving the edit state begins or ends this row's hold on the tree's shared
    /// edit session, so a row that ends its own edit releases the session too.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            // Without this guard, setting the same value again would call BeginEdit or EndEdit a
            // second time for this row.
            if (_isEditing == value) return;

            this.RaiseAndSetIfChanged(ref _isEditing, value);
            if (value)
                _context.EditSession.BeginEdit(this);
            else
                _context.EditSession.EndEdit(this);
        }
    }

    /// <summary>The live value of this row's inline editor while <see cref="IsEditing"/> is true.</summary>
    public string EditName
    {
        get => _editName;
        set
        {
            this.RaiseAndSetIfChanged(ref _editName, value);
            // Validation runs on every change of the raw text, so a server error shown after a
            // failed commit is replaced as soon as the user types.
            EditError = FileNameValidation.GetNameError(value);
        }
    }

    /// <summary>
    /// Non-null when <see cref="EditName"/> cannot be committed — the name fails the shared
    /// file-name rules, collides with a sibling, or the server operation failed. Drives the
    /// inline error label.
    /// </summary>
    public string? EditError
    {
        get => _editError;
        private set => this.RaiseAndSetIfChanged(ref _editError, value);
    }

    /// <summary>Opens the inline editor on this existing row, pre-filled with its current name.</summary>
    public ReactiveCommand<Unit, Unit> BeginRenameCommand { get; }

    /// <summary>
    /// Expands this row (loading its children if needed) and opens a new inline-name draft
    /// child, ready for typing.
    /// </summary>
    public ReactiveCommand<Unit, Unit> BeginCreateSubfolderCommand { get; }

    /// <summary>
    /// Commits the inline editor: renames this existing row, or — for a draft — creates the
    /// folder on the server and promotes the draft to a real node. Stays open and shows
    /// <see cref="EditError"/> if the name is invalid or already exists in the parent folder.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CommitEditCommand { get; }

    /// <summary>Abandons the inline editor — discarding a draft entirely — without touching the server.</summary>
    public ReactiveCommand<Unit, Unit> CancelEditCommand { get; }

    /// <summary>Whether this node's children are currently expanded in the tree.</summary>
    public override bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;

            this.RaiseAndSetIfChanged(ref _isExpanded, value);
            if (value)
                _ = EnsureChildrenLoadedAsync();
        }
    }

    public static FolderNodeViewModel ForExisting(FolderTreeContext context, Directory directory,
        IReadOnlyList<long> parentPathIds, ObservableCollection<FolderTreeItemViewModel> siblings) =>
        new(context, directory, directory.ParentId.GetValueOrDefault(), parentPathIds, siblings);

    /// <param name="parentAccess">
    /// The access mode to apply to the new folder — null falls back to the client-editable
    /// default. See <see cref="ClientAccess"/>.
    /// </param>
    public static FolderNodeViewModel Draft(FolderTreeContext context, long parentId, IReadOnlyList<long> parentPathIds,
        ObservableCollection<FolderTreeItemViewModel> siblings, FolderClientAccess? parentAccess = null)
    {
        // Setting IsEditing in the initializer makes the draft take the shared edit session at
        // once, so it joins the tree already open for typing.
        var draft = new FolderNodeViewModel(context, null, parentId, parentPathIds, siblings)
            { IsEditing = true, _draftParentAccess = parentAccess };
        // Assigned after construction so the default name goes through the same validation as
        // typed text, and EditError starts in the matching state.
        draft.EditName = Resources.MultiFileUploadNewFolderDefaultName;
        return draft;
    }

    /// <summary>
    /// The import destination this node represents — what a caller takes on an item row
    /// before pushing a screen further into the flow.
    /// </summary>
    public UploadFolderViewModel ToSelection() => new(Directory, _parentPathIds);

    /// <summary>
    /// Called by <see cref="FolderEditSession"/> when a different row takes the edit session —
    /// cancels this row's edit if one is open.
    /// </summary>
    internal void CancelEditFromSession()
    {
        if (IsEditing)
            CancelEdit();
    }

    private void BeginRename()
    {
        EditName = Name;
        IsEditing = true;
    }

    private async Task BeginCreateSubfolderAsync()
    {
        IsExpanded = true;
        // Awaited so the draft is appended after the loaded folders. If the load fails,
        // ShowLoadError keeps folder rows, so the draft still appears below the error row.
        await EnsureChildrenLoadedAsync();

        // The draft takes this folder as its parent: this ID, the path including this folder, this
        // Children list to remove itself from, and this folder's access mode.
        var draft = Draft(_context, Id, PathIds, Children, ClientAccess);
        Children.Add(draft);
    }

    private void CancelEdit()
    {
        EditError = null;
        IsEditing = false;

        // A cancelled draft never reached the server, so the row itself is dropped; an existing
        // row just leaves edit mode.
        if (IsDraft)
            _siblings.Remove(this);
    }

    private async Task CommitEditAsync()
    {
        var name = EditName.Trim();
        // The trimmed name is checked again, since EditName was validated untrimmed. An invalid
        // name returns here with the editor still open and EditError unchanged.
        if (FileNameValidation.GetNameError(name) is not null) return;

        try
        {
            if (IsDraft)
            {
                // A new-folder draft has no directory ID until its name is committed — create
                // the folder now (with no description), then promote the draft in place into a
                // real node by taking the created directory, keeping the slot it already
                // occupies in its siblings' list.
                var created = await _context.DirectoryClient.Create(AccountId, _draftParentId, name);
                if (created == null)
                {
                    // The backend declined without throwing — drop the draft entirely, since
                    // there is no directory to promote it into.
                    _siblings.Remove(this);
                    return;
                }

                // Assigning the directory turns the draft into an existing node: IsDraft becomes
                // false, and Id and PathIds now carry the new folder's ID.
                _directory = created;
                Name = created.Name;
            }
            else
            {
                // A rename needs the parent folder's ID. A folder without one throws here, and the
                // general handler below reports it as a failed operation.
                var parentId = Directory.ParentId ?? throw new InvalidOperationException("ParentId must not be null");
                var renamed = await _context.DirectoryClient.Rename(AccountId, parentId, Id, name);
                _directory = renamed;
                Name = renamed.Name;
            }

            EditError = null;
            IsEditing = false;
        }
        catch (FolderAlreadyExistException)
        {
            // A name collision keeps the editor open with its own message, so the user can pick
            // another name.
            EditError = Resources.MultiFileUploadFolderNameTakenErrorText;
        }
        catch (Exception ex)
        {
            // IsDraft is read after the failure, so a create that threw is still logged as a
            // create.
            _logger.LogGenericException(ex, $"Failed to {(IsDraft ? "create" : "rename")} folder for account {AccountId}.");
            EditError = Resources.OperationFailedMessage;
        }
    }

    private Task EnsureChildrenLoadedAsync()
    {
        // A load is only skipped once one has succeeded; _childrenLoaded is set only when a load
        // finished without error.
        if (_childrenLoaded)
            return Task.CompletedTask;
        // A finished task here means the last attempt failed, so it is dropped and the next expand
        // retries. An in-flight task is shared, so repeated expands don't start parallel fetches.
        if (_loadChildrenTask is { IsCompleted: true })
            _loadChildrenTask = null;

        return _loadChildrenTask ??= LoadChildrenCoreAsync();
    }

    private async Task LoadChildrenCoreAsync()
    {
        try
        {
            IsLoading = true;
            ShowLoadingPlaceholder();

            var directories = await _context.DirectoryClient.GetDirectories(AccountId, Id, false, default);
            if (directories == null)
            {
                ShowLoadError();
                return;
            }

            // Child nodes get this node's PathIds as their ancestor path and this Children
            // collection as their sibling list.
            var nodes = directories
                .Select(directory => ForExisting(_context, directory, PathIds, Children))
                .ToList()
                .NaturalSort(node => node.Name);

            // Unsaved drafts already in Children are kept and placed after every existing
            // directory.
            var drafts = Children.OfType<FolderNodeViewModel>().Where(node => node.IsDraft).ToList();
            // Clear also removes the skeleton or error row left from before the load.
            Children.Clear();
            foreach (var node in nodes)
                Children.Add(node);
            foreach (var draft in drafts)
                Children.Add(draft);

            _childrenLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, $"Failed to load subfolders for folder {Id} of account {AccountId}.");
            ShowLoadError();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Shows "Loading…" in place of any <see cref="FolderLoadErrorViewModel"/> left over from a
    /// previous failed attempt, while a retry load is in flight — other rows are left untouched.
    /// </summary>
    private void ShowLoadingPlaceholder()
    {
        // Only error rows from a failed attempt are swapped. On the first load, the skeleton added
        // by the constructor is already in place.
        var leftoverErrors = Children.OfType<FolderLoadErrorViewModel>().ToList();
        if (leftoverErrors.Count == 0)
            return;

        foreach (var error in leftoverErrors)
            Children.Remove(error);
        Children.Insert(0, new FolderSkeletonViewModel());
    }

    /// <summary>
    /// Replaces every non-folder row in Children with one "Couldn't load" placeholder, keeping
    /// any folder rows (<see cref="FolderNodeViewModel"/>) such as unsaved drafts.
    /// </summary>
    private void ShowLoadError()
    {
        var leftoverRows = Children.Where(row => row is not FolderNodeViewModel).ToList();
        foreach (var row in leftoverRows)
            Children.Remove(row);

        // Inserted at index 0 so the error row sits above any drafts that were kept.
        Children.Insert(0, new FolderLoadErrorViewModel());
    }
}
