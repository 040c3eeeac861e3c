/*
 * String keys of firm-level feature flags; each property returns the same literal every time it is
 * read.
 */
namespace IxraRia.Core.Domain.Entities;

public static class WellKnownFirmFeatureFlagNames
{
    public static string TaxReturnDelivery => "tax_return_delivery";

    public static string DesktopDriveModernApi => "desktop_drive_modern_api";

    public static string ConfigureAndSend => "config_n_send_document";
}
