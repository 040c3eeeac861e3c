/*
 * Reads identity metadata from an assembly: the version from its name, and the title, company,
 * product and informational version from assembly-level attributes through one private generic
 * lookup. A missing version or attribute throws InvalidOperationException naming the assembly, so
 * callers never receive null.
 */
using System.Reflection;

namespace IxraRia.Common.ApplicationInfo;

internal static class AssemblyExtensions
{
    /// <summary>
    /// AssemblyName.Version is null when the name carries no version; this throws instead of
    /// returning a placeholder.
    /// </summary>
    public static Version GetVersion(this Assembly assembly) =>
        assembly.GetName().Version
        ?? throw new InvalidOperationException($"Assembly '{assembly.GetName().Name}' version is not set.");

    public static string GetTitle(this Assembly assembly) =>
        assembly.GetAssemblyAttribute<AssemblyTitleAttribute>().Title;

    public static string GetCompanyName(this Assembly assembly) =>
        assembly.GetAssemblyAttribute<AssemblyCompanyAttribute>().Company;

    public static string GetProductName(this Assembly assembly) =>
        assembly.GetAssemblyAttribute<AssemblyProductAttribute>().Product;

    public static string GetInformationalVersion(this Assembly assembly) =>
        assembly.GetAssemblyAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

    private static TAttribute GetAssemblyAttribute<TAttribute>(this Assembly assembly) where TAttribute : Attribute
    {
        var attribute = assembly.GetCustomAttribute<TAttribute>();
        if (attribute == null)
        {
            throw new InvalidOperationException(
                $"Attribute '{typeof(TAttribute).Name}' is not set for assembly '{assembly.GetName().Name}'.");
        }

        return attribute;
    }
}
