/*
 * Holds the state of a page that gathers files for upload, lets the user pick an account and a
 * target folder for each file, and then starts one upload job per file. Files come from the file
 * picker, from dropped paths handed to the preparation controller, or from direct calls to
 * AddUploads, and always land in Uploads. The Can* and Has* flags are computed on demand and
 * re-raised by RaiseDerivedStateChanged whenever files, per-file folder or editing state, the
 * account or the session pause changes. Accounts load in the background and are kept current
 * through account service events. Activation wires all subscriptions, deactivation removes them,
 * and Close tears the page down.
 */
using Avalonia.Collections;
using Avalonia.Platform.Storage;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Common.Threading;
using IxraRia.Core.Domain.Specifications;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels.Uploads;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using UploadSource = IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.UseCases;

namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

public sealed class MultiFileUploadPageViewModel :
	ViewModelBase,
	IPageView,
	IActivatableViewModel,
	IClosablePage
{
	private readonly IUploadPreparationController _uploadPreparationController;
	private readonly StartUploadUseCase _startUploadUseCase;
	private readonly IFilePickerService _filePickerService;
	private readonly DocumentAllowedExtensionSpecification _documentAllowedExtensionSpecification;
	private readonly IUploadConfirmationDialogService _confirmationDialogService;
	private readonly INavigationService _navigationService;
	private readonly IAppNotificationService _appNotificationService;
	private readonly IRecentAccountsStore _recentAccountsStore;
	private readonly IAccountsService _accountsService;
	private readonly IFilePreviewService _filePreviewService;
	private readonly ISessionPauseService _sessionPauseService;
	private readonly ISessionPauseState _sessionPauseState;
	private readonly IDispatcher _dispatcher;
	private readonly FolderTreeViewModel _folderTree;
	/// <summary>
	/// Each load takes its token from ResetAsync; cancelling here on Close or Deactivate makes a
	/// pending load skip writing Accounts once it reaches the dispatcher.
	/// </summary>
	private readonly ConcurrentCancellationTokenSource _loadingAccountsCts = new();
	private AccountViewModel? _selectedAccount;
	/// <summary>
	/// Set only inside SelectWithoutSideEffects, so the SelectedAccount setter stores and raises
	/// the value but skips confirmation, recent-account recording and folder clearing.
	/// </summary>
	private bool _isSelectingWithoutSideEffects;
	/// <summary>
	/// Last pause state seen, seeded here, so OnSessionPauseChanged can tell a paused-to-unpaused
	/// transition from a repeat notification.
	/// </summary>
	private bool _wasSessionPaused;
	private readonly IxraRia.Common.Logging.ILogger _logger = LogManager.GetLogger();

	public ViewModelActivator Activator { get; } = new ViewModelActivator();
	public AvaloniaList<AccountViewModel> Accounts { get; } = [];
	public AvaloniaList<AccountViewModel> RecentAccounts { get; } = [];
	public AvaloniaList<UploadFileItemViewModel> Uploads { get; } = [];

	public MultiFileUploadPageViewModel(
		IUploadPreparationController uploadPreparationController,
		StartUploadUseCase startUploadUseCase,
		IFilePickerService filePickerService,
		DocumentAllowedExtensionSpecification documentAllowedExtensionSpecification,
		IUploadConfirmationDialogService confirmationDialogService,
		INavigationService navigationService,
		IAppNotificationService appNotificationService,
		IRecentAccountsStore recentAccountsStore,
		IAccountsService accountsService,
		IDirectoryClient directoryClient,
		IFilePreviewService filePreviewService,
		ISessionPauseService sessionPauseService,
		ISessionPauseState sessionPauseState,
		IDispatcher dispatcher)
	{
		_uploadPreparationController = uploadPreparationController;
		_startUploadUseCase = startUploadUseCase;
		_filePickerService = filePickerService;
		_documentAllowedExtensionSpecification = documentAllowedExtensionSpecification;
		_confirmationDialogService = confirmationDialogService;
		_navigationService = navigationService;
		_appNotificationService = appNotificationService;
		_recentAccountsStore = recentAccountsStore;
		_accountsService = accountsService;
		_filePreviewService = filePreviewService;
		_sessionPauseService = sessionPauseService;
		_sessionPauseState = sessionPauseState;
		_wasSessionPaused = sessionPauseState.IsPaused;
		_dispatcher = dispatcher;
		// The folder tree is created and owned here; Close disposes it.
		_folderTree = new FolderTreeViewModel(directoryClient, dispatcher);

		AddMoreFilesCommand = ReactiveCommand.CreateFromTask(AddMoreFilesAsync);
		RemoveAllCommand = ReactiveCommand.CreateFromTask(RemoveAllAsync);
		RemoveFileCommand = ReactiveCommand.Create<UploadFileItemViewModel>(RemoveFile);
		PreviewFileCommand = ReactiveCommand.Create<UploadFileItemViewModel>(PreviewFile);
		ChooseFolderForAllCommand = ReactiveCommand.CreateFromTask<UploadFolderViewModel>(ChooseFolderForAllAsync);
		CancelCommand = ReactiveCommand.Create(Cancel);
		// CanUpload is a computed property, so the command's enabled state only updates when
		// RaiseDerivedStateChanged raises it.
		UploadCommand = ReactiveCommand.Create(Upload, this.WhenAnyValue(x => x.CanUpload));
		// Subscriptions come first, and OnSessionPauseChanged runs once directly, so the flags and
		// folder tree match a pause state that may have changed while the page was inactive.
		this.WhenActivated(disposables =>
		{
			SubscribeToFiles();
			Accounts.CollectionChanged += OnAccountsChanged;
			SubscribeToAccountEvents();
			_sessionPauseState.IsPausedChanged += OnSessionPauseChanged;
			OnSessionPauseChanged();
			RefreshRecentAccounts();
			LoadAccountsInBackground();
			// An empty page opens the picker right away; the subscription is tied to this
			// activation, so deactivating disposes it.
			if (IsEmpty)
			{
				AddMoreFilesCommand.Execute().Subscribe().DisposeWith(disposables);
			}

			// Deactivate runs when this activation's disposables are disposed, undoing the
			// subscriptions made above.
			Disposable.Create(Deactivate).DisposeWith(disposables);
		});
	}

	public bool ShowBack => false;

	public FolderTreeViewModel FolderTree => _folderTree;

	public ObservableCollection<FolderTreeItemViewModel> Folders => _folderTree.Nodes;

	public ReactiveCommand<Unit, Unit> AddMoreFilesCommand { get; }
	public ReactiveCommand<Unit, Unit> RemoveAllCommand { get; }
	public ReactiveCommand<UploadFileItemViewModel, Unit> RemoveFileCommand { get; }
	public ReactiveCommand<UploadFileItemViewModel, Unit> PreviewFileCommand { get; }
	public ReactiveCommand<UploadFolderViewModel, Unit> ChooseFolderForAllCommand { get; }
	public ReactiveCommand<Unit, Unit> CancelCommand { get; }
	public ReactiveCommand<Unit, Unit> UploadCommand { get; }

	public string PageTitle => Resources.MultiFileUploadPageTitle;

	public AccountViewModel? SelectedAccount
	{
		get => _selectedAccount;
		set
		{
			// Only the same instance short-circuits; an instance with the same Id still counts as
			// a change, which KeepSelectionAmongLoadedAccounts relies on to swap in freshly loaded
			// objects.
			if (ReferenceEquals(_selectedAccount, value))
			{
				return;
			}

			AccountViewModel? previous = _selectedAccount;
			// The new value is stored before any confirmation; a declined or failed confirmation
			// later restores the previous one.
			this.RaiseAndSetIfChanged(ref _selectedAccount, value);
			if (_isSelectingWithoutSideEffects)
			{
				return;
			}

			// Confirmation is needed only when moving from one account to another while some files
			// already have folders, e.g. three files with two folders chosen shows a dialog for 2;
			// a first pick or a clear to null applies at once.
			int filesWithFolderCount = this.Uploads.Count(file => file.HasFolder);
			if (previous is not null && value is not null && filesWithFolderCount > 0)
			{
				ConfirmAccountChangeInBackground(previous, value, filesWithFolderCount);
			}
			else
			{
				ApplyAccountChange(value);
			}
		}
	}
	public bool HasAccount => SelectedAccount is not null;
	public bool IsSessionPaused => _sessionPauseState.IsPaused;
	public bool HasFiles => this.Uploads.Count > 0;
	public bool IsEmpty => this.Uploads.Count == 0;
	public bool CanChooseFolder => HasAccount && !IsAnyFileEditing;
	public bool CanChooseFolderForAll => SelectedAccount is not null && HasFiles && !IsAnyFileEditing;
	public bool CanRemoveAll => HasFiles && !IsAnyFileEditing;
	/// <summary>
	/// Every file must have a folder, and with zero files HasFiles is already false.
	/// </summary>
	public bool CanUpload => SelectedAccount is not null && HasFiles && !IsSessionPaused && !IsAnyFileEditing && this.Uploads.All(file => file.HasFolder);

	private bool IsAnyFileEditing => this.Uploads.Any(file => file.IsEditing);

	public async Task AddDroppedItemsAsync(IEnumerable<string> droppedPaths)
	{
		await _uploadPreparationController.AddDroppedPathsAsync(droppedPaths);
	}

	/// <summary>
	/// Must run on the dispatcher thread. Paths are deduplicated case-insensitively, both against
	/// existing files and within the batch; printer sources skip the check. Example: with
	/// "C:\a.pdf" present, adding "c:\A.PDF", "C:\b.pdf" and "C:\b.pdf" adds one b.pdf.
	/// </summary>
	public void AddUploads(IEnumerable<IUploadSource> sources)
	{
		_dispatcher.VerifyAccess();
		HashSet<string> existingPaths = this.Uploads
			.Where(file => file.Source.Type is not UploadSourceType.Printer)
			.Select(file => file.FilePath)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		List<UploadFileItemViewModel> newUploads = sources
			.Select(source => new UploadFileItemViewModel(source, _dispatcher))
			.Where(item => item.Source.Type is UploadSourceType.Printer ||
						   existingPaths.Add(item.FilePath))
			.ToList();
		// New items go to the top in batch order; the resulting CollectionChanged hooks their
		// PropertyChanged through OnUploadsChanged.
		this.Uploads.InsertRange(0, newUploads);
	}

	public void Close()
	{
		// Stops a background account load from writing into a closed page.
		_loadingAccountsCts.Cancel();
		DiscardUploads();
		_folderTree.Dispose();
	}

	private async Task AddMoreFilesAsync()
	{
		// If the pause check throws, IsSessionPausedAsync returns false and the picker still
		// opens.
		if (await IsSessionPausedAsync())
		{
			return;
		}

		FilePickerOpenOptions options = new()
		{
			Title = Resources.MultiFileUploadAddMoreFilesButtonText,
			AllowMultiple = true,
			FileTypeFilter =
			[
				GetWhiteListFilter(),
				FilePickerFileTypes.All
			],
		};
		IReadOnlyList<IStorageFile> files = await _filePickerService.OpenFilePickerAsync(options);
		// A cancelled picker returns no files and nothing is added.
		if (files.Count == 0)
		{
			return;
		}

		AddUploads(files.Select(file => new UploadSource.LocalDocument(file.Path.LocalPath)));
	}

	/// <summary>
	/// Each allowed extension gets a "*" prefix, e.g. ".pdf" becomes "*.pdf"; the picker also
	/// offers the All filter, so any file type can still be chosen.
	/// </summary>
	private FilePickerFileType GetWhiteListFilter()
	{
		IReadOnlyList<string> whiteList = _documentAllowedExtensionSpecification.GetAllowedExtensions();
		return new FilePickerFileType("Allowed Files")
		{
			Patterns = whiteList.Select(ext => "*" + ext).ToArray()
		};
	}

	/// <summary>
	/// The command has no enabled condition, so the flag is checked here; the dialog is told how
	/// many files would be removed.
	/// </summary>
	private async Task RemoveAllAsync()
	{
		if (!CanRemoveAll)
		{
			return;
		}

		bool confirmed = await _confirmationDialogService.ConfirmRemoveAllAsync(this.Uploads.Count);
		if (confirmed)
		{
			DiscardUploads();
		}
	}

	/// <summary>
	/// Removing first raises CollectionChanged, which unhooks the item's PropertyChanged before it
	/// is disposed.
	/// </summary>
	private void RemoveFile(UploadFileItemViewModel file)
	{
		this.Uploads.Remove(file);
		DiscardFile(file);
	}

	private void PreviewFile(UploadFileItemViewModel file)
	{
		if (!file.CanPreview)
		{
			return;
		}

		try
		{
			// Uses the source's temporary copy when there is one, otherwise the original path; any
			// failure is logged and shown as a generic error.
			_filePreviewService.Open(file.Source.TempPath ?? file.Source.OriginalPath);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, $"Failed to open preview for {file.Source.OriginalPath}.");
			_appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
		}
	}

	/// <summary>
	/// Cancels printed-document sources before disposing. Clear comes after the loop because
	/// changing the collection inside foreach would throw.
	/// </summary>
	private void DiscardUploads()
	{
		foreach (UploadFileItemViewModel file in this.Uploads)
		{
			DiscardFile(file);
		}

		this.Uploads.Clear();
	}

	/// <summary>
	/// Disposes items without cancelling printed documents; used once their upload jobs have been
	/// started.
	/// </summary>
	private void ReleaseUploads()
	{
		foreach (UploadFileItemViewModel file in this.Uploads)
		{
			file.Dispose();
		}

		this.Uploads.Clear();
	}

	private void DiscardFile(UploadFileItemViewModel file)
	{
		if (file.Source is UploadSource.PrintedDocument printedDocument)
		{
			printedDocument.Cancel();
		}

		file.Dispose();
	}

	/// <summary>
	/// A dialog appears only when files already hold two or more distinct folders. Example: folders
	/// A, A, B and one unassigned, choosing A gives 2 distinct folders and a dialog for 1 differing
	/// file; a single shared folder or none applies directly.
	/// </summary>
	private async Task ChooseFolderForAllAsync(UploadFolderViewModel folder)
	{
		if (!CanChooseFolderForAll)
		{
			return;
		}

		int filesWithDifferentFolder = this.Uploads.Count(file => file.HasFolder && file.SelectedFolder!.Id != folder.Id);
		int distinctAssignedFolders = this.Uploads
			.Where(file => file.HasFolder)
			.Select(file => file.SelectedFolder!.Id)
			.Distinct()
			.Count();
		if (distinctAssignedFolders < 2)
		{
			ApplyFolderToAll(folder);
			return;
		}

		bool replaceAll = await _confirmationDialogService.ConfirmReplaceFoldersAsync(filesWithDifferentFolder, folder.Name);
		if (replaceAll)
		{
			ApplyFolderToAll(folder);
		}
	}

	/// <summary>
	/// Overwrites every file, including those with no folder yet.
	/// </summary>
	private void ApplyFolderToAll(UploadFolderViewModel folder)
	{
		foreach (UploadFileItemViewModel file in this.Uploads)
		{
			file.SelectedFolder = folder;
		}
	}

	private void Cancel()
	{
		_navigationService.GoToPreviousPage();
	}

	private void Upload()
	{
		if (!CanUpload)
		{
			return;
		}

		try
		{
			// CanUpload already ensures an account and a folder per file; these throws only route
			// an unexpected state into the catch below.
			AccountViewModel account = SelectedAccount ?? throw new InvalidOperationException("No account selected");
			int totalUploadsCount = this.Uploads.Count;
			_logger.Info($"Multi-file upload requested for {totalUploadsCount} files to account {account.Id}.");
			foreach (UploadFileItemViewModel file in this.Uploads)
			{
				UploadFolderViewModel folder = file.SelectedFolder
											   ?? throw new InvalidOperationException(
												   $"No folder selected in file {file.Source.OriginalPath}");
				// TotalUploadsCount is the same batch size on every job.
				UploadJobArgs args = new()
				{
					AccountId = account.Id,
					AccountName = account.Name,
					Directory = folder.Directory,
					Source = file.Source,
					FinalName = file.FileName,
					PathIds = [.. folder.PathIds],
					TotalUploadsCount = totalUploadsCount,
					Description = null
				};
				// Exceptions from the discarded task after Run returns are not seen by this try;
				// only synchronous throws are.
				_ = _startUploadUseCase.Run(args); // hot path. Using Task.Run here would unnecessarily yield on the UI thread.
			}

			// If the loop throws partway, jobs already started keep running while the files stay
			// listed and the page stays open.
			ReleaseUploads();
			_navigationService.GoToPreviousPage();
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Failed to start multi-file upload.");
			_appNotificationService.ShowErrorNotification(Resources.OperationFailedMessage);
		}
	}

	private void ClearAllFolders()
	{
		foreach (UploadFileItemViewModel file in this.Uploads)
		{
			file.SelectedFolder = null;
		}
	}

	/// <summary>
	/// Runs as async void from the property setter, so every exception is caught here. If the
	/// selection moved on while the dialog was open, the result is dropped; a decline or a failure
	/// restores the previous account silently, keeping file folders intact.
	/// </summary>
	private async void ConfirmAccountChangeInBackground(
		AccountViewModel previous,
		AccountViewModel target,
		int filesWithFolderCount)
	{
		try
		{
			bool confirmed = await _confirmationDialogService.ConfirmChangeAccountAsync(filesWithFolderCount, target.Name);
			if (!ReferenceEquals(_selectedAccount, target))
			{
				return;
			}

			if (confirmed)
			{
				ApplyAccountChange(target);
			}
			else
			{
				SelectWithoutSideEffects(previous);
			}
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Change-account confirmation failed.");
			if (ReferenceEquals(_selectedAccount, target))
			{
				SelectWithoutSideEffects(previous);
			}
		}
	}

	/// <summary>
	/// Records the account as recent, rebuilds RecentAccounts, points the folder tree at the new
	/// account (null clears it) and clears every file's folder, because folders come from the
	/// previous account's tree.
	/// </summary>
	private void ApplyAccountChange(AccountViewModel? account)
	{
		if (account is not null)
		{
			_recentAccountsStore.Add(new RecentAccount(account.Id, account.Code, account.Name));
			RefreshRecentAccounts();
		}

		_folderTree.SetAccount(account?.Id);
		ClearAllFolders();
		RaiseDerivedStateChanged();
	}

	/// <summary>
	/// finally ensures the flag is reset even if a property-change handler throws.
	/// </summary>
	private void SelectWithoutSideEffects(AccountViewModel? account)
	{
		_isSelectingWithoutSideEffects = true;
		try
		{
			SelectedAccount = account;
		}
		finally
		{
			_isSelectingWithoutSideEffects = false;
		}
	}

	private async Task<bool> IsSessionPausedAsync()
	{
		try
		{
			return await _sessionPauseService.CheckSessionPausedAsync();
		}
		catch (Exception exception)
		{
			_logger.LogGenericException(exception, "Failed to check session pause state before adding files.");
			return false;
		}
	}

	/// <summary>
	/// Also called on activation. The folder tree refreshes only when a pause ends, not on every
	/// notification.
	/// </summary>
	private void OnSessionPauseChanged()
	{
		this.RaisePropertyChanged(nameof(IsSessionPaused));
		RaiseDerivedStateChanged();
		bool isPaused = IsSessionPaused;
		if (_wasSessionPaused && !isPaused)
		{
			_folderTree.Refresh();
		}

		_wasSessionPaused = isPaused;
	}

	/// <summary>
	/// Items already in Uploads from an earlier activation must be hooked here, since
	/// OnUploadsChanged only sees later changes.
	/// </summary>
	private void SubscribeToFiles()
	{
		this.Uploads.CollectionChanged += OnUploadsChanged;
		foreach (UploadFileItemViewModel file in this.Uploads)
		{
			file.PropertyChanged += OnFileItemChanged;
		}

		RaiseDerivedStateChanged();
	}

	/// <summary>
	/// Recent entries reuse loaded instances matched by Id, so picking from either list selects the
	/// same object; unknown Ids become LocalRecent placeholders. ToDictionary throws if Accounts
	/// holds duplicate Ids.
	/// </summary>
	private void RefreshRecentAccounts()
	{
		Dictionary<long, AccountViewModel> accountsById = Accounts.ToDictionary(account => account.Id);
		List<AccountViewModel> recentAccounts = _recentAccountsStore.GetRecentAccounts()
			.Select(stored => accountsById.TryGetValue(stored.Id, out AccountViewModel? existing)
				? existing
				: new AccountViewModel(stored.Id, stored.Name, stored.Code, AccountSource.LocalRecent))
			.ToList();
		RecentAccounts.Clear();
		RecentAccounts.AddRange(recentAccounts);
	}

	private void OnAccountsChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		RefreshRecentAccounts();
	}

	private void SubscribeToAccountEvents()
	{
		_accountsService.AccountListChanged += OnAccountListChanged;
		_accountsService.AccountSetAdded += OnAccountSetAdded;
		_accountsService.AccountSetUpdated += OnAccountSetUpdated;
		_accountsService.AccountSetRemoved += OnAccountSetRemoved;
	}

	private void UnsubscribeFromAccountEvents()
	{
		_accountsService.AccountListChanged -= OnAccountListChanged;
		_accountsService.AccountSetAdded -= OnAccountSetAdded;
		_accountsService.AccountSetUpdated -= OnAccountSetUpdated;
		_accountsService.AccountSetRemoved -= OnAccountSetRemoved;
	}

	private void LoadAccountsInBackground()
	{
		// Fire-and-forget: the user can start interacting while the list loads.
		_ = Task.Run(LoadAccountsAsync)
			.ContinueWith(
				task => _logger.Error(task.Exception!, "Load accounts failed."),
				TaskContinuationOptions.OnlyOnFaulted);
	}

	/// <summary>
	/// Fetching and mapping run off the UI thread; only the replacement of Accounts runs on the
	/// dispatcher, sorted naturally by name. Also used to reload after AccountListChanged.
	/// </summary>
	private async Task LoadAccountsAsync()
	{
		CancellationToken cancellationToken = await _loadingAccountsCts.ResetAsync().ConfigureAwait(false);
		IEnumerable<IxraRia.Core.Domain.Entities.Account> accountsData =
			await _accountsService.GetAccounts().ConfigureAwait(false);
		var accounts = accountsData
			.Select(account => new AccountViewModel(account.Id, account.FullName, account.Code, AccountSource.Remote))
			.ToList();
		await _dispatcher.InvokeAsync(() =>
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			this.Accounts.Clear();
			this.Accounts.AddRange(accounts.NaturalSort(account => account.Name));
			KeepSelectionAmongLoadedAccounts();
		}).ConfigureAwait(false);

	}

	/// <summary>
	/// A reload replaces the instances, so a match by Id is swapped in silently; an unmatched
	/// Remote selection is cleared with full side effects, while an unmatched LocalRecent selection
	/// is kept.
	/// </summary>
	private void KeepSelectionAmongLoadedAccounts()
	{
		AccountViewModel? selected = _selectedAccount;
		if (selected is null)
		{
			return;
		}

		AccountViewModel? match = this.Accounts.FirstOrDefault(account => account.Id == selected.Id);
		if (match is not null)
		{
			SelectWithoutSideEffects(match);
		}
		else if (selected.Source == AccountSource.Remote)
		{
			SelectedAccount = null;
		}
	}

	/// <summary>
	/// Known Ids get their name updated in place; new accounts are appended at the end instead of
	/// being sorted.
	/// </summary>
	private async Task AddOrUpdateAccountsAsync(IEnumerable<IxraRia.Core.Domain.Entities.Account> accounts)
	{
		await _dispatcher.InvokeAsync(() =>
		{
			Dictionary<long, AccountViewModel> existingById = this.Accounts.ToDictionary(account => account.Id);
			foreach (IxraRia.Core.Domain.Entities.Account account in accounts)
			{
				if (existingById.TryGetValue(account.Id, out AccountViewModel? existing))
				{
					existing.Name = account.FullName;
				}
				else
				{
					this.Accounts.Add(new AccountViewModel(account.Id, account.FullName, account.Code, AccountSource.Remote));
				}
			}
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// The matches are collected before removal so Accounts is not changed while being enumerated;
	/// a removed selected account is cleared with full side effects.
	/// </summary>
	private async Task RemoveAccountsAsync(IEnumerable<long> accountIds)
	{
		await _dispatcher.InvokeAsync(() =>
		{
			HashSet<long> accountIdsSet = accountIds.ToHashSet();
			List<AccountViewModel> toRemove = this.Accounts
				.Where(account => accountIdsSet.Contains(account.Id))
				.ToList();
			foreach (AccountViewModel account in toRemove)
			{
				this.Accounts.Remove(account);
				if (SelectedAccount?.Id == account.Id)
				{
					SelectedAccount = null;
				}
			}
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// Async void event handler; the catch keeps exceptions from escaping onto the caller's
	/// context.
	/// </summary>
	private async void OnAccountListChanged(object? sender, EventArgs e)
	{
		try
		{
			await LoadAccountsAsync().ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Account list changed event processing failed.");
		}
	}

	private async void OnAccountSetAdded(object? sender, AccountSetAddedEventArgs e)
	{
		try
		{
			await AddOrUpdateAccountsAsync(e.Accounts).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Account set added event processing failed.");
		}
	}

	private async void OnAccountSetUpdated(object? sender, AccountSetUpdatedEventArgs e)
	{
		try
		{
			await AddOrUpdateAccountsAsync(e.Accounts).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Account set updated event processing failed.");
		}
	}

	private async void OnAccountSetRemoved(object? sender, AccountSetRemovedEventArgs e)
	{
		try
		{
			await RemoveAccountsAsync(e.AccountIds).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Account set removed event processing failed.");
		}
	}

	/// <summary>
	/// Unsubscribes everything hooked during activation but keeps the files, so a later activation
	/// sees them and SubscribeToFiles rehooks them.
	/// </summary>
	private void Deactivate()
	{
		this.Uploads.CollectionChanged -= OnUploadsChanged;
		Accounts.CollectionChanged -= OnAccountsChanged;
		UnsubscribeFromAccountEvents();
		_sessionPauseState.IsPausedChanged -= OnSessionPauseChanged;
		_loadingAccountsCts.Cancel();
		foreach (UploadFileItemViewModel file in this.Uploads)
		{
			file.PropertyChanged -= OnFileItemChanged;
		}
	}

	/// <summary>
	/// Keeps per-item PropertyChanged subscriptions in step with items added to or removed from
	/// Uploads.
	/// </summary>
	private void OnUploadsChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems is not null)
		{
			foreach (UploadFileItemViewModel file in e.OldItems)
			{
				file.PropertyChanged -= OnFileItemChanged;
			}
		}

		if (e.NewItems is not null)
		{
			foreach (UploadFileItemViewModel file in e.NewItems)
			{
				file.PropertyChanged += OnFileItemChanged;
			}
		}

		RaiseDerivedStateChanged();
	}

	private void OnFileItemChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only these two item properties feed the page's derived flags.
		if (e.PropertyName is nameof(UploadFileItemViewModel.HasFolder) or nameof(UploadFileItemViewModel.IsEditing))
		{
			RaiseDerivedStateChanged();
		}
	}

	/// <summary>
	/// Raising CanUpload here is what updates UploadCommand's enabled state through WhenAnyValue.
	/// </summary>
	private void RaiseDerivedStateChanged()
	{
		this.RaisePropertyChanged(nameof(HasAccount));
		this.RaisePropertyChanged(nameof(HasFiles));
		this.RaisePropertyChanged(nameof(IsEmpty));
		this.RaisePropertyChanged(nameof(CanChooseFolder));
		this.RaisePropertyChanged(nameof(CanChooseFolderForAll));
		this.RaisePropertyChanged(nameof(CanRemoveAll));
		this.RaisePropertyChanged(nameof(CanUpload));
	}
}
