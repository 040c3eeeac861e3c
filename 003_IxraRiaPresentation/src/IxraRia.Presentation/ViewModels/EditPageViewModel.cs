/*
 * Lets the user rename an uploaded document and edit its description. Assigning FinishedUpload
 * copies that upload's name and description into the editable FileName and Description properties.
 * The FileName setter checks the name every time it changes and writes the result to ErrorText,
 * and Save uses ErrorText to decide whether it may run. A valid save sends the update through the
 * document client, publishes a rename event and then returns to the previous page, even when the
 * update fails. Cancel returns to the previous page without sending anything.
 */
using System.Reactive;
using ReactiveUI;
using System.Windows.Input;
using IxraRia.Application.Exceptions;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Events;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.Utils;
using IxraRia.Presentation.ViewModels.UploadsHistory;

namespace IxraRia.Presentation.ViewModels;

public class EditPageViewModel : ViewModelBase
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IDocumentClient _documentClient;
    private readonly IEventBus _eventBus;
    private readonly IAppNotificationService _appNotificationService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// The upload being edited. It must be set before Save runs; otherwise Save throws, and that
    /// exception is caught and shown as an error notification.
    /// </summary>
    private FinishedUploadViewModel? _finishedUpload;
    private string? _fileName;
    private string? _description;
    private string? _errorText;

    public EditPageViewModel(
        IDocumentClient documentClient,
        IEventBus eventBus,
        IAppNotificationService appNotificationService,
        INavigationService navigationService)
    {
        _documentClient = documentClient;
        _eventBus = eventBus;
        _appNotificationService = appNotificationService;
        _navigationService = navigationService;
        // Save is asynchronous, so SaveCommand is built with CreateFromTask. Cancel is synchronous
        // and uses Create.
        SaveCommand = ReactiveCommand.CreateFromTask(Save);
        CancelCommand = ReactiveCommand.Create(Cancel);
    }

    public FinishedUploadViewModel? FinishedUpload
    {
        get => _finishedUpload;
        set
        {
            this.RaiseAndSetIfChanged(ref _finishedUpload, value);
            // This goes through the FileName setter, so the name is checked as soon as an upload
            // is assigned. A null upload gives an empty name, which sets the empty-name error.
            FileName = _finishedUpload?.FileName ?? string.Empty;
            Description = _finishedUpload?.Description ?? string.Empty;
        }
    }

    public string? FileName
    {
        get => _fileName;
        set
        {
            this.RaiseAndSetIfChanged(ref _fileName, value);
            // An empty ErrorText means the name is valid. Save tests it with IsNullOrWhiteSpace,
            // so both null and empty count as valid.
            if (string.IsNullOrWhiteSpace(value))
            {
                ErrorText = Resources.EditUploadEmptyFileNameErrorText;
            }
            else if (FileNameValidation.ContainsForbiddenCharacter(value))
            {
                ErrorText = Resources.EditUploadFileNameInvalidCharactersErrorText;
            }
            else
            {
                ErrorText = string.Empty;
            }
        }
    }

    public string? Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    public IReactiveCommand SaveCommand { get; }

    public ICommand CancelCommand { get; }

    private async Task Save()
    {
        // This return comes before the try block, so the finally below does not run and the page
        // stays open with the error shown.
        if (!string.IsNullOrWhiteSpace(ErrorText))
        {
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(ErrorText))
            {
                if (FinishedUpload == null)
                {
                    throw new InvalidOperationException("FinishedUpload is not set");
                }

                // FileName holds the name without its type, and FileType is appended as it is. For
                // example, "report" plus ".pdf" gives "report.pdf".
                var finalName = FileName + FinishedUpload.FileType;
                await _documentClient.Update(FinishedUpload.AccountId, FinishedUpload.ParentDirectory.Id, FinishedUpload.DocumentId, finalName, Description ?? string.Empty);
                // The event is built and published only after Update finishes without an
                // exception, so subscribers never hear of a rename the server rejected.
                var args = new DocumentRenamedEvent(FinishedUpload.AccountId, FinishedUpload.ParentId, FinishedUpload.DocumentId, finalName, Description);

                _eventBus.Publish(args);
            }
        }
        catch (RequestCancelledException rce)
        {
            _logger.Warn(rce, "Edit upload failed");
            // A cancellation caused by the server being offline shows the localized offline text.
            // Any other reason shows the exception's own message.
            string error = rce.Reason == RequestCancellationReason.ServerOffline ? Resources.OfflineErrorText : rce.Message;
            _appNotificationService.ShowErrorNotification(error);
        }
        catch (Exception e)
        {
            _logger.LogGenericException(e, "Edit upload failed");
            _appNotificationService.ShowErrorNotification(e.GetDisplayMessage());
        }
        finally
        {
            // Runs after success and after either failure, so a save attempt always closes the
            // page.
            _navigationService.GoToPreviousPage();
        }
    }

    private void Cancel()
    {
        // Leaves without saving, so the edited name and description are dropped.
        _navigationService.GoToPreviousPage();
    }
}
