/*
 * Lists three kinds of upload source: local file, drive and printer.
 */
namespace IxraRia.Uploads.Application.Interfaces;

public enum UploadSourceType
{
    LocalFile,
    Drive,
    Printer
}
