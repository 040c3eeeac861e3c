/*
 * Code-behind for an uploads-history row control derived from UploadRowControl, whose constructor
 * only loads the control's paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxraRia.Analytics.Features;
using IxraRia.Analytics.Services;
using IxraRia.Application.Configuration;
using IxraRia.Application.Configuration.Models;
using IxraRia.Presentation.Models;
using IxraRia.Presentation.MVVM.ViewModels;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class FinishedUploadRow : UploadRowControl
{
    public FinishedUploadRow()
    {
        // Loads the paired .axaml markup to build this row's visual tree; without this call the
        // row shows nothing.
        InitializeComponent();
    }
}
