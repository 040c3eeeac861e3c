/*
 * String constants for two directory kinds, reached as Constants.DirectoryKind.
 */
namespace IxraRia.Core.Domain;

public static class Constants
{
    public static class DirectoryKind
    {
        public const string ClientDefault = "client_default";
        public const string SilosRoot = "silos_root";
    }
}
