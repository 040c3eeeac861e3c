using Microsoft.Extensions.DependencyInjection;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Events;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.Printing;
using IxraRia.Uploads.Application.Services;
using IxraRia.Uploads.Application.Services.ClientNotifications;
using IxraRia.Uploads.Application.Services.Drive;
using IxraRia.Uploads.Application.Services.Migration;
using IxraRia.Uploads.Application.UseCases;

namespace IxraRia.Uploads.Application;

/// <summary>
/// The registrations of the uploads part. What belongs to one signed-in user (the history, the upload queue, the
/// client notification queue) is scoped to the login; the rest lives as long as the application.
/// </summary>
public class UploadsDependencyConfig : IDependencyConfig
{
    public IServiceCollection Dependencies { get; } = new ServiceCollection()
        .AddScoped<IUploadHistoryStorage>(provider => UploadsHistoryStorageFactory.Create(provider.GetRequiredService<IUserInfo>()))
        .AddScoped<IUploadDocumentStorage, UploadDocumentStorage>()
        .AddScoped<UploadHistoryService>()
        .AddScoped<IUploadHistoryService>(provider => provider.GetRequiredService<UploadHistoryService>())
        .AddScoped<IUploadsRemoteStorage, UploadsRemoteStorage>()
        .AddSingleton<UploadValidationService>()
        .AddScoped<IUploadJobRunner, UploadJobRunner>()
        .AddScoped<IUploadService, UploadService>()
        .AddScoped<StartUploadUseCase>()
        .AddScoped<RetryUploadUseCase>()
        .AddScoped<RestartUnfinishedUploadsUseCase>()
        .AddScoped<IClientNotificationQueueStorage>(provider => new ClientNotificationQueueStorage(
            Path.Combine(
                Path.GetDirectoryName(UploadsHistoryStorageFactory.HistoryFilePath(provider.GetRequiredService<IUserInfo>()))!,
                ClientNotificationQueueStorage.QueueFileName)))
        .AddScoped<ClientNotificationQueue>()
        .AddScoped<IClientNotificationQueue>(provider => provider.GetRequiredService<ClientNotificationQueue>())
        .AddSingleton<IClientNotificationQueueAccessor, ScopedClientNotificationQueueAccessor>()
        .AddSingleton<IUploadHistoryServiceAccessor, ScopedUploadHistoryServiceAccessor>()
        .AddSingleton<ClientNotificationFlushHandler>()
        .AddSingleton<UploadsShutdownFlushHandler>()
        .AddScoped<DriveUploadJobMatcher>()
        .AddScoped<DriveUploadTracker>()
        .AddSingleton<IUserLoggedInEventHandler, UserLoggedInEventHandler>()
        .AddSingleton<IPrintPreferencesProvider, PrintPreferencesProvider>()
        .AddSingleton<IPrintingClientService, PrintingClientService>()
        .AddSingleton<WinPrintMonitorLauncher>()
        .AddSingleton<IPrintMonitorManager, WinPrintMonitorManager>()
        .AddSingleton<IPrinterHealthStatusService, PrinterHealthStatusService>()
        .AddSingleton(_ => UploadHistoryRoots.CreateDefault())
        .AddSingleton<IUploadHistoryPre4_10MigrationService, UploadHistoryPre4_10MigrationService>()
        .AddSingleton<IApplicationModule, UploadsModule>();
}
