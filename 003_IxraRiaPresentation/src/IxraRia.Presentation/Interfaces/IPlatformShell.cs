/*
 * Disposable per-platform shell, initialized with the classic desktop application lifetime and the
 * application view model.
 */
using System;
using Avalonia.Controls.ApplicationLifetimes;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Interfaces;

public interface IPlatformShell : IDisposable
{
    void Initialize(IClassicDesktopStyleApplicationLifetime lifetime, ApplicationViewModel viewModel);
    
}
