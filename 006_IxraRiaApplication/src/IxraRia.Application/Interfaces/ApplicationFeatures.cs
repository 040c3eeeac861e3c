namespace IxraRia.Application.Interfaces;

/// <summary>
/// Each value equals its own property name through nameof, so renaming a property changes the
/// feature key.
/// </summary>
public class ApplicationFeatures
{
    /// <summary>
    /// Enables delivery of tax return documents to clients.
    /// </summary>
    public static string TaxReturnDelivery
    {
        get { return nameof(TaxReturnDelivery); }
    }

    /// <summary>
    /// Enables the use of the modern api to interact with drive services.
    /// </summary>
    public static string DriveModernApi
    {
        get { return nameof(DriveModernApi); }
    }

    /// <summary>
    /// Enables the use of ConfigureAndSend.
    /// </summary>
    public static string ConfigureAndSend
    {
        get { return nameof(ConfigureAndSend); }
    }
}
