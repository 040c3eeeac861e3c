namespace IxraRia.Drive.Application.Services.Validation;

/// <summary>
/// Holds no data. CanRename still throws if it is null.
/// </summary>
public class RenameOperationContext;
