/*
 * Connects the page's drop zone to its view model, so files come in either by being dragged onto
 * the zone or, while the list is empty, by tapping it. Drag enter and drag over set the copy
 * effect and the zone's dragging highlight, depending on whether the payload holds files. Leaving
 * or dropping clears the highlight. A drop turns the payload into local paths and passes them
 * asynchronously to the view model, logging any failure.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using IxraRia.Common.Logging;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Views;

public partial class MultiFileUploadPageView : ReactiveUserControl<MultiFileUploadPageViewModel>
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public MultiFileUploadPageView()
    {
        InitializeComponent();
        // Enter and over share one handler, so the highlight appears on entry and stays updated
        // while the pointer moves.
        DropZone.AddHandler(DragDrop.DragEnterEvent, OnDragOver);
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        DropZone.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop);

        DropZone.AddHandler(Gestures.TappedEvent, OnDropZoneTapped);
    }

    void OnDropZoneTapped(object? sender, TappedEventArgs e)
    {
        var viewModel = ViewModel;

        // A null view model or a non-empty list ends here, so taps only open the picker when
        // nothing is listed.
        if (viewModel is not { IsEmpty: true })
            return;

        System.Windows.Input.ICommand clickCommand = viewModel.AddMoreFilesCommand;

        if (clickCommand.CanExecute(null))
            clickCommand.Execute(null);
    }

    void OnDragOver(object? sender, DragEventArgs e)
    {
        var containsFiles = e.DataTransfer.Contains(DataFormat.File);

        e.DragEffects = containsFiles ? DragDropEffects.Copy : DragDropEffects.None;
        DropZone.IsDragging = containsFiles;
    }

    void OnDragLeave(object? sender, DragEventArgs e)
    {
        DropZone.IsDragging = false;
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            DropZone.IsDragging = false;

            // Items without a local path are filtered out; if TryGetFiles yields null,
            // droppedPaths stays null and nothing is added.
            var droppedPaths = e.DataTransfer
                .TryGetFiles()
                ?.Select(item => item.TryGetLocalPath())
                .Where(path => !string.IsNullOrEmpty(path))
                .Cast<string>()
                .ToList();

            if (droppedPaths is { Count: > 0 } && ViewModel is not null)
                await ViewModel.AddDroppedItemsAsync(droppedPaths);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to add uploads from dropped files");
        }
    }
}
