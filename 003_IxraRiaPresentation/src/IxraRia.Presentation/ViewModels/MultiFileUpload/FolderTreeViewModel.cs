using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using IxraRia.Application.Exceptions;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Threading;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>
/// The picker's folder tree for a single account. Loads only the account root's immediate
/// subfolders up front; every deeper level loads lazily, one expand at a time, when its parent
/// node is expanded — so opening the tree on a heavily nested account doesn't fetch its whole
/// folder structure. Exposes a top-level "new folder" command that adds an inline-name draft
/// at the root.
/// </summary>
public sealed partial class FolderTreeViewModel : ViewModelBase, IDisposable
{
    private readonly IDirectoryClient _directoryClient;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly ConcurrentCancellationTokenSource _loadCts = new();
    private readonly FolderEditSession _editSession = new();

    private long? _accountId;
    private long? _rootId;
    private bool _isLoading;
    private bool _hasLoadError;

    public ObservableCollection<FolderTreeItemViewModel> Nodes { get; } = [];

    public FolderTreeViewModel(IDirectoryClient directoryClient, IDispatcher dispatcher)
    {
        _directoryClient = directoryClient;
        _dispatcher = dispatcher;

        CreateFolderCommand = ReactiveCommand.Create(CreateTopLevelFolder, this.WhenAnyValue(x => x.CanCreateFolder));
        RefreshCommand = ReactiveCommand.Create(Refresh);
    }

    /// <summary>True while the account root's immediate subfolders are populating the tree.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    /// <summary>
    /// True when loading the account root's subfolders failed, leaving only a "Couldn't load"
    /// row in <see cref="Nodes"/>. Cleared when a new account is picked or on <see cref="Refresh"/>.
    /// </summary>
    public bool HasLoadError
    {
        get => _hasLoadError;
        private set => this.RaiseAndSetIfChanged(ref _hasLoadError, value);
    }

    /// <summary>True once the account root has loaded, so a top-level folder can be added to it.</summary>
    public bool CanCreateFolder => _rootId is not null;

    /// <summary>Adds an inline-name draft folder at the account root, ready for typing.</summary>
    public ReactiveCommand<Unit, Unit> CreateFolderCommand { get; }

    /// <summary>
    /// Reloads the account root's subfolders from scratch — re-fetching the root itself
    /// rather than reusing the cached <see cref="_rootId"/>.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    /// <summary>
    /// Points the tree at a different account's root — called again whenever the user picks
    /// a different account.
    /// </summary>
    public void SetAccount(long? accountId)
    {
        // Nodes and bound properties are changed synchronously below, so this must run on the
        // dispatcher thread.
        _dispatcher.VerifyAccess();

        // Picking the same account again, including null twice, keeps the current tree and does
        // not reload.
        if (_accountId == accountId) return;

        _accountId = accountId;
        // CanCreateFolder is computed from _rootId, so its change must be raised by hand. The
        // create command stays disabled until the new root loads.
        _rootId = null;
        this.RaisePropertyChanged(nameof(CanCreateFolder));
        HasLoadError = false;
        Nodes.Clear();

        if (accountId is { } id)
        {
            var cancellationToken = _loadCts.Reset();
            // The load runs on a pool thread; LoadRootAsync sends every change to bound state
            // through the dispatcher.
            _ = Task.Run(() => LoadRootAsync(id, cancellationToken), cancellationToken);
        }
        else
        {
            // No account means nothing will load. Cancel any load in flight and clear IsLoading
            // here, since a cancelled load's finally block skips that.
            _loadCts.Cancel();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reloads the current account's root folder and its immediate subfolders — the
    /// recovery action for <see cref="HasLoadError"/>, or a way to pick up folders the
    /// server gained/lost while the tree is already populated. No-op if no account is
    /// currently selected.
    /// </summary>
    public void Refresh()
    {
        if (_accountId is not { } accountId) return;

        _dispatcher.VerifyAccess();
        HasLoadError = false;
        Nodes.Clear();
        var cancellationToken = _loadCts.Reset();
        _ = Task.Run(() => LoadRootAsync(accountId, cancellationToken), cancellationToken);
    }

    public void Dispose()
    {
        _loadCts.Cancel();
        _loadCts.Dispose();
    }

    private async Task LoadRootAsync(long accountId, CancellationToken cancellationToken)
    {
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested) return;

                IsLoading = true;
            });

            var root = await _directoryClient.GetRoot(accountId).ConfigureAwait(false);
            // The token is checked after every await, so a load whose token was cancelled by a
            // later SetAccount, Refresh or Dispose stops before touching the tree.
            if (cancellationToken.IsCancellationRequested) return;

            if (root == null)
            {
                // Show a plain recoverable error, same as an exception below does, and let
                // the user "Try again".
                await ShowLoadErrorAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The fetch is given the default token and is not cancelled itself; superseded results
            // are discarded by the checks around it.
            var directories = await _directoryClient.GetDirectories(accountId, root.Id, false, default).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested) return;

            if (directories == null)
            {
                await ShowLoadErrorAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var context = new FolderTreeContext(_directoryClient, _dispatcher, accountId, _editSession);
            // Top-level nodes get an empty ancestor path, so the account root's ID never appears
            // in PathIds, and they get Nodes as their sibling list.
            var nodes = directories
                .Select(directory => FolderNodeViewModel.ForExisting(context, directory, [], Nodes))
                .ToList()
                .NaturalSort(node => node.Name);

            await _dispatcher.InvokeAsync(() =>
            {
                // Checked again inside the dispatcher callback, because cancellation can arrive
                // between the check above and this callback running.
                if (cancellationToken.IsCancellationRequested) return;

                _rootId = root.Id;
                this.RaisePropertyChanged(nameof(CanCreateFolder));

                // HasLoadError is cleared so a retry after a failed load recovers.
                HasLoadError = false;
                Nodes.Clear();
                foreach (var node in nodes)
                    Nodes.Add(node);
            });
        }
        catch (OperationCanceledException)
        {
            // A newer load superseded this one — nothing to report.
        }
        catch (Exception ex)
        {
            _logger.LogGenericException(ex, $"Failed to load folder tree for account {accountId}.");
            await ShowLoadErrorAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A cancelled load leaves IsLoading to whichever call cancelled it: a newer load sets
            // it itself, and SetAccount(null) clears it directly.
            if (!cancellationToken.IsCancellationRequested)
            {
                await _dispatcher.InvokeAsync(() => IsLoading = false);
            }
        }
    }

    /// <summary>
    /// Replaces the tree's content with one "Couldn't load" row, gated on `cancellationToken` so
    /// a newer `SetAccount` call that already kicked off a fresh load isn't clobbered.
    /// </summary>
    private async Task ShowLoadErrorAsync(CancellationToken cancellationToken)
    {
        await _dispatcher.InvokeAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested) return;

            Nodes.Clear();
            Nodes.Add(new FolderLoadErrorViewModel());
            HasLoadError = true;
        });
    }

    /// <summary>
    /// Adds an inline-name draft at the account root alongside its existing subfolders,
    /// replacing nothing — a no-op if the root hasn't loaded yet.
    /// </summary>
    private void CreateTopLevelFolder()
    {
        if (_rootId is not { } rootId || _accountId is not { } accountId) return;

        var context = new FolderTreeContext(_directoryClient, _dispatcher, accountId, _editSession);
        // Root-level drafts pass no access mode, so their ClientAccess falls back to ReadWrite.
        var draft = FolderNodeViewModel.Draft(context, rootId, [], Nodes);
        Nodes.Add(draft);
    }
}
