/*
 * Each change kind is a distinct bit, so kinds combine.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome;

[Flags]
public enum ChangeTypes
{
    None = 0,
    Created = 1 << 0,
    Content = 1 << 1,
    Moved = 1 << 2,
    Renamed = 1 << 3,
    Deleted = 1 << 4,
}
