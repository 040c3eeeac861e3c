/*
 * Enums for upload and drive-sync action kinds; each member has a Description attribute with a
 * snake_case label.
 */
using System.ComponentModel;

namespace IxraRia.Analytics;

public enum UploadActionType {
  [Description("upload_file")] UploadFile,
  [Description("upload_bulk")] UploadBulk,
  [Description("upload_printer")] UploadPrinter,
  [Description("drive_upload")] UploadDrive
}

public enum DriveSyncAction {
  [Description("upload_new_file")] NewFile,
  [Description("edit_file")] EditFile
}
