using System.Diagnostics;
using System.Reflection;

namespace IxraRia.Presentation.Desktop.Tests;

/// <summary>
/// The program (011) as built: started as a process, with its own profile folder so no test touches the user's data.
/// </summary>
internal static class DesktopProgram
{
    public static string AssemblyPath { get; } = typeof(DesktopProgram).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "DesktopProgramPath").Value!;

    public static string InstallDirectory => Path.GetDirectoryName(AssemblyPath)!;

    public static (int ExitCode, string StandardError) Run(string assemblyPath, string profile, params string[] args)
    {
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        startInfo.ArgumentList.Add(assemblyPath);
        startInfo.ArgumentList.Add($"/Profile:{profile}");
        startInfo.ArgumentList.Add("/DisableIntegrityCheckUI");
        foreach (string arg in args)
            startInfo.ArgumentList.Add(arg);

        using Process process = Process.Start(startInfo)!;
        Task<string> standardError = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(1)))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("The program did not exit.");
        }

        return (process.ExitCode, standardError.Result);
    }

    public static string NewTempDirectory()
    {
        string path = Path.Combine(Path.GetTempPath(), "ixraria-desktop-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void CopyDirectory(string source, string target)
    {
        foreach (string directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));

        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
    }
}
