/*
 * A navigation contract: events report state and main-content changes, CurrentMainContent and
 * NavigationDepth report the current position, and the GoTo methods move to uploads, edit,
 * settings or back.
 */
using System;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.ViewModels.UploadsHistory;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Presentation.Services;

public interface INavigationService
{
    event Action PresentationStateChanged;
    event Action MainViewContentChanged;
    
    ViewModelBase CurrentMainContent { get; }
    
    int NavigationDepth { get; }

    void GoToUploads(params IUploadSource[] uploadSources);

    void GoToEditPage(FinishedUploadViewModel finishedUploadViewModel);
    
    void GoToSettings();

    void GoToPreviousPage();

    GlobalPageViewModel GetGlobalPage();

    GlobalAppPageType GetGlobalPageType();
}
