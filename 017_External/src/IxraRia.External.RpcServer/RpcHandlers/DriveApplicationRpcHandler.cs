/*
 * Exposes the drive service's state, mount path and mount/unmount actions to RPC callers,
 * reporting the state by its ToString name.
 */
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.External.RpcServer.RpcHandlers;

public class DriveApplicationRpcHandler(IDriveService driveService) : IRpcHandler
{
    public Task<string> GetState()
    {
        var stateString = driveService.DriveState.State.ToString();
        return Task.FromResult(stateString);
    }
    
    public Task<string> GetMountPath()
    {
        var drivePath = driveService.DrivePath;
        return Task.FromResult(drivePath);
    }

    public Task Mount()
    {
        // Task.Run moves the mount onto the thread pool and unwraps, so the returned task
        // completes when MountAsync's task does.
        return Task.Run(() => driveService.MountAsync());
    }

    public Task Unmount()
    {
        return Task.Run(driveService.Unmount);
    }
}
