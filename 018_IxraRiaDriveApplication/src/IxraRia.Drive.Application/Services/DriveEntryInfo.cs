/*
 * An immutable value that pairs an entry's full path with whether it is a directory.
 */
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services;

internal record DriveEntryInfo(string Path, bool IsDirectory) : IDriveEntryInfo;
