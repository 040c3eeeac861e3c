/*
 * Accepts files dropped on the drop zone as new uploads. Enter and over events accept file drags
 * and highlight the zone, leave and drop clear the highlight, and a drop passes local file paths
 * to the view model unless its session is paused.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using IxraRia.Common.Logging;
using IxraRia.Presentation.ViewModels.UploadsHistory;

namespace IxraRia.Presentation.Views.UploadsHistory;

/// <summary>
/// Interaction logic for UploadsHistoryView.xaml
/// </summary>
public partial class UploadsHistoryView : ReactiveUserControl<UploadsHistoryViewModel>
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public UploadsHistoryView()
    {
        InitializeComponent();
        
        // Sharing one handler sets acceptance and highlight on entry and keeps them current during
        // the drag.
        DropZone.AddHandler(DragDrop.DragEnterEvent, OnDragOver);
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        DropZone.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // The pattern also passes when ViewModel is null, so only a paused session refuses the
        // drag.
        var isSupported = e.DataTransfer.Contains(DataFormat.File) && ViewModel is not { IsSessionPaused: true };
        e.DragEffects = isSupported ? DragDropEffects.Copy : DragDropEffects.None;
        SetDragging(isSupported);
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        SetDragging(false);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            // Cleared first so the highlight goes off even if adding fails.
            SetDragging(false);
            // Items without a local path are skipped; a null list fails the count check below.
            var droppedPaths = e.DataTransfer.TryGetFiles()
                ?.Select(item => item.TryGetLocalPath())
                .Where(path => !string.IsNullOrEmpty(path))
                .Cast<string>()
                .ToList();

            if (droppedPaths is { Count: > 0 } && ViewModel is { IsSessionPaused: false })
            {
                await ViewModel.AddUploadsFromDroppedFiles(droppedPaths);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to add uploads from dropped files");
        }
    }
    
    private void SetDragging(bool isDragging)
    {
        DropZone.IsDragging = isDragging;
    }
}
