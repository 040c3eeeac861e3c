/*
 * Installs a downloaded macOS disk image: InstallAsync mounts it with hdiutil, stages its single
 * app bundle beside the running one after codesign checks, then writes and starts a shell script
 * that waits for this process to exit, swaps the bundles with two renames and relaunches. When a
 * step cannot go on automatically, it leaves the image mounted and opens the volume, or reveals
 * the image file, for a manual install. The mount point flows from attach through staging into the
 * script, which detaches it after the swap. Each tool run through MacCommand.RunAsync gets the
 * two-minute CommandTimeout.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services.Update;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services.Update;

using ILogger = IxraRia.Common.Logging.ILogger;
using LogManager = IxraRia.Common.Logging.LogManager;

/// <summary>
/// Installs an update that was downloaded as a disk image.
///
/// The bundle that is running cannot be deleted while it is running, so the new copy is staged
/// next to it and swapped in once the app has exited. That swap is done by a small shell script.
/// </summary>
[SupportedOSPlatform("macos")]
[Localizable(false)]
internal sealed class MacSetupInstaller : ISetupInstaller
{
    /// <summary>
    /// Absolute tool paths, so no command lookup through PATH is involved.
    /// </summary>
    private const string HdiutilPath = "/usr/bin/hdiutil";
    private const string OpenPath = "/usr/bin/open";
    private const string CodesignPath = "/usr/bin/codesign";
    private const string DittoPath = "/usr/bin/ditto";
    private const string ShellPath = "/bin/sh";

    /// <summary>
    /// Matched case-insensitively when walking up to the running bundle, and used as the "*.app"
    /// pattern when searching the mounted volume.
    /// </summary>
    private const string AppBundleExtension = ".app";

    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);

    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Returns HandedOff once the swap script is running, RevealedToUser when the user must finish
    /// the install, or Failed when even revealing did not work.
    /// </summary>
    public async Task<SetupInstallResult> InstallAsync(string setupFilePath, CancellationToken cancellationToken = default)
    {
        // Checks for cancellation before touching the disk.
        cancellationToken.ThrowIfCancellationRequested();

        // Nothing is mounted yet and there is nothing to reveal, so this returns Failed directly.
        if (!File.Exists(setupFilePath))
        {
            return SetupInstallResult.Failed($"Downloaded disk image is missing at '{setupFilePath}'.");
        }

        // Declared outside the try so that both catch blocks can tell whether the image got
        // mounted.
        string? mountPoint = null;

        try
        {
            mountPoint = await AttachAsync(setupFilePath, cancellationToken).ConfigureAwait(false);
            if (mountPoint is null)
            {
                // Mounting failed, so the image file itself is shown to the user.
                return await RevealDiskImageAsync(setupFilePath, "the disk image could not be mounted", cancellationToken).ConfigureAwait(false);
            }

            var stagedBundle = await TryStageAsync(mountPoint, cancellationToken).ConfigureAwait(false);
            if (stagedBundle is null)
            {
                // The image mounted but we cannot (or chose not to) handle it automatically, so
                // leave it mounted for the user instead of throwing it away and having to download
                // it again.
                return await RevealMountPointAsync(mountPoint, cancellationToken).ConfigureAwait(false);
            }

            // If this throws, the general catch below opens the mounted volume instead.
            StartSwapHelper(stagedBundle, mountPoint);

            _logger.Info("Update handed over to the swap helper; quitting so it can replace the bundle.",
                stagedBundle.TargetBundlePath);
            // The caller has to exit now, because the script polls this pid for up to 600 rounds
            // of 0.1 s (about 60 s) before giving up.
            return new SetupInstallResult(SetupInstallOutcome.HandedOff, stagedBundle.TargetBundlePath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Detaches with CancellationToken.None so the cleanup itself is not cancelled, then
            // rethrows the cancellation.
            await DetachAsync(mountPoint, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to install the downloaded disk image.", setupFilePath, mountPoint);
            // Uses a mounted volume when there is one; otherwise it reveals the image file with
            // the exception message as the reason. CancellationToken.None lets this fallback run
            // to completion.
            return mountPoint is not null
                ? await RevealMountPointAsync(mountPoint, CancellationToken.None).ConfigureAwait(false)
                : await RevealDiskImageAsync(setupFilePath, ex.Message, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Walks up from the app's base directory to the enclosing .app bundle. This is what identifies
    /// the bundle that is about to be replaced; it returns null when the process was not launched
    /// from inside a bundle at all.
    /// </summary>
    private static string? TryGetRunningBundlePath()
    {
        // Walks from the base directory toward the root and returns the innermost ancestor ending
        // in ".app". For example, /Applications/X.app/Contents/MacOS/ gives /Applications/X.app.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (directory.Name.EndsWith(AppBundleExtension, StringComparison.OrdinalIgnoreCase))
            {
                return directory.FullName;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the bundle sits in a folder this user can write to, so it can be replaced in place.
    /// </summary>
    private static bool CanReplace(string bundlePath)
    {
        // Trims the trailing separator first, because GetDirectoryName("/Applications/X.app/")
        // returns "/Applications/X.app" and not the parent "/Applications".
        var folder = Path.GetDirectoryName(bundlePath.TrimEnd(Path.DirectorySeparatorChar));
        // A root or bare name gives no parent folder, so the bundle is treated as not replaceable.
        if (string.IsNullOrEmpty(folder))
        {
            return false;
        }

        // The process id in the probe name keeps a second running instance from colliding with
        // this file.
        var probe = Path.Combine(folder, $".lannetec-update-probe-{Environment.ProcessId}");
        try
        {
            // Creating and deleting a file proves the rights that the script's mv into and out of
            // this folder needs.
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception)
        {
            // Any failure, including a permission error, counts as not writable and leads to a
            // manual install.
            return false;
        }

        // The bundle's own folder has to be writable as well, not just the parent checked above.
        var contentsProbe = Path.Combine(bundlePath, $".lannetec-update-probe-{Environment.ProcessId}");
        try
        {
            File.WriteAllText(contentsProbe, string.Empty);
            File.Delete(contentsProbe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Mounts read-only with -nobrowse, which hides the volume from Finder; -noverify skips
    /// checksum verification; -plist makes the output machine-readable. Returns null on a non-zero
    /// exit or when no usable mount point is found.
    /// </summary>
    private async Task<string?> AttachAsync(string diskImagePath, CancellationToken cancellationToken)
    {
        var result = await MacCommand.RunAsync(
            HdiutilPath,
            ["attach", diskImagePath, "-nobrowse", "-readonly", "-noverify", "-plist"],
            CommandTimeout,
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            _logger.Warn("hdiutil attach failed.", diskImagePath, result.ExitCode, result.StandardError);
            return null;
        }

        var mountPoint = ParseMountPoint(result.StandardOutput);
        if (mountPoint is null)
        {
            _logger.Warn("hdiutil attach reported no mount point.", diskImagePath);
            return null;
        }

        _logger.Info("Mounted the downloaded disk image.", diskImagePath, mountPoint);
        return mountPoint;
    }

    /// <summary>
    /// Takes the first mount point in the plist that exists as a directory. A parse error is logged
    /// and gives null, and the caller then reveals the image file.
    /// </summary>
    private string? ParseMountPoint(string plistXml)
    {
        try
        {
            return MacDiskImagePlist.ReadMountPoints(plistXml).FirstOrDefault(Directory.Exists);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to parse hdiutil plist output.");
            return null;
        }
    }

    /// <summary>
    /// Null means nothing was mounted. Failures are only logged, so they cannot hide the
    /// cancellation that InstallAsync rethrows.
    /// </summary>
    private async Task DetachAsync(string? mountPoint, CancellationToken cancellationToken)
    {
        if (mountPoint is null)
        {
            return;
        }

        try
        {
            await MacCommand.RunAsync(HdiutilPath, ["detach", mountPoint, "-quiet"], CommandTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Warn("Failed to detach the disk image.", mountPoint, e.Message);
        }
    }

    /// <summary>
    /// Copies the new bundle out of the disk image next to the installed one so the swap is a pair
    /// of renames. Returns null when the update cannot be applied automatically.
    /// </summary>
    private async Task<StagedBundle?> TryStageAsync(string mountPoint, CancellationToken cancellationToken)
    {
        // The checks run in order: running bundle, exactly one bundle on the image, signature,
        // writable location, then the copy. Any null result makes InstallAsync open the mounted
        // volume.
        var targetBundle = TryGetRunningBundlePath();
        if (targetBundle is null)
        {
            _logger.Warn("The running process is not inside an app bundle; nothing to replace in place.");
            return null;
        }

        // GetDirectories without a search option looks only at the volume's top level.
        var sourceBundles = Directory.GetDirectories(mountPoint, $"*{AppBundleExtension}");
        // No bundle, or several, means it is unclear which one to install.
        if (sourceBundles.Length != 1)
        {
            _logger.Warn("Expected exactly one app bundle on the disk image.", mountPoint, sourceBundles.Length);
            return null;
        }

        var sourceBundle = sourceBundles[0];

        // The signature is checked before anything is copied out of the image.
        if (!await IsTrustedAsync(sourceBundle, targetBundle, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        if (!CanReplace(targetBundle))
        {
            _logger.Warn("The installed bundle is not writable by this user; falling back to a manual install.", targetBundle);
            return null;
        }

        // Cannot be null here, because CanReplace already got a non-empty folder from the same
        // expression.
        var parent = Path.GetDirectoryName(targetBundle.TrimEnd(Path.DirectorySeparatorChar))!;
        // A hidden sibling such as /Applications/.X.app.update-1234. Being in the same folder
        // makes the script's mv a rename rather than a copy.
        var stagedPath = Path.Combine(parent, $".{Path.GetFileName(targetBundle)}.update-{Environment.ProcessId}");

        // Removes leftovers from an earlier attempt, so ditto does not copy into stale contents.
        if (Directory.Exists(stagedPath))
        {
            Directory.Delete(stagedPath, recursive: true);
        }

        // ditto rather than Directory.Copy because it preserves symlinks, the code signature and
        // extended attributes - all of which a bundle depends on.
        var copy = await MacCommand.RunAsync(DittoPath, [sourceBundle, stagedPath], CommandTimeout, cancellationToken).ConfigureAwait(false);
        if (!copy.Succeeded)
        {
            _logger.Warn("Failed to stage the new bundle.", sourceBundle, stagedPath, copy.StandardError);
            // Removes a partial copy so it is not left beside the installed bundle.
            TryDeleteDirectory(stagedPath);
            return null;
        }

        _logger.Info("Staged the new bundle next to the installed one.", stagedPath, targetBundle);
        return new StagedBundle(stagedPath, targetBundle);
    }

    /// <summary>
    /// The --deep --strict check covers nested code as well. After that, the team id has to match
    /// unless the installed bundle has none.
    /// </summary>
    private async Task<bool> IsTrustedAsync(string sourceBundle, string targetBundle, CancellationToken cancellationToken)
    {
        var verify = await MacCommand.RunAsync(CodesignPath, ["--verify", "--strict", "--deep", sourceBundle], CommandTimeout, cancellationToken).ConfigureAwait(false);
        if (!verify.Succeeded)
        {
            _logger.Warn("The downloaded bundle failed signature verification; refusing to install it.", sourceBundle, verify.StandardError);
            return false;
        }

        var sourceTeam = await ReadTeamIdentifierAsync(sourceBundle, cancellationToken).ConfigureAwait(false);
        var targetTeam = await ReadTeamIdentifierAsync(targetBundle, cancellationToken).ConfigureAwait(false);

        if (targetTeam is null)
        {
            // The installed copy has no team of its own, so there is nothing to match against and
            // requiring one would make updates impossible rather than safer.
            _logger.Warn("The installed bundle carries no team identifier; skipping the team match.", targetBundle);
            return true;
        }

        // Ordinal exact match. A source with no team id (null) and an installed bundle with one is
        // a mismatch, so the update is refused.
        if (!string.Equals(sourceTeam, targetTeam, StringComparison.Ordinal))
        {
            _logger.Error(
                "The downloaded bundle is signed by a different team than the installed one; refusing to install it.",
                sourceBundle, sourceTeam, targetTeam);
            return false;
        }

        return true;
    }

    /// <summary>
    /// `codesign --display --verbose` writes to standard error, so both streams are searched.
    /// </summary>
    private async Task<string?> ReadTeamIdentifierAsync(string bundlePath, CancellationToken cancellationToken)
    {
        // A non-zero exit, for example on an unsigned bundle, counts as having no team.
        var result = await MacCommand.RunAsync(CodesignPath, ["--display", "--verbose=4", bundlePath], CommandTimeout, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return null;
        }

        // Searches standard error before standard output. Multiline makes ^ and $ match on each
        // line, and the first matching line wins.
        var match = Regex.Match(result.StandardError + result.StandardOutput, @"^TeamIdentifier=(?<team>.+)$", RegexOptions.Multiline);
        if (!match.Success)
        {
            return null;
        }

        var team = match.Groups["team"].Value.Trim();
        // codesign prints "not set" when there is no team, which is treated the same as no
        // identifier.
        return string.Equals(team, "not set", StringComparison.OrdinalIgnoreCase) ? null : team;
    }

    private void StartSwapHelper(StagedBundle staged, string mountPoint)
    {
        var helperPath = Path.Combine(ApplicationContext.AppData.UpdateFolder, "install-update.sh");
        var helperLogPath = Path.Combine(ApplicationContext.AppData.UpdateFolder, "install-update.log");
        // A sibling such as /Applications/X.app.backup-1234. The script moves the old bundle here
        // and removes it after a successful swap.
        var backupPath = staged.TargetBundlePath.TrimEnd(Path.DirectorySeparatorChar) + $".backup-{Environment.ProcessId}";

        // Written as UTF-8 without a BOM, so the first line holds no extra bytes that sh would try
        // to run as a command.
        File.WriteAllText(helperPath, BuildSwapScript(staged, mountPoint, backupPath, helperLogPath), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // UseShellExecute is off on purpose: ProcessStartInfo's argument list passes a path with
        // spaces safely, and invoking /bin/sh directly avoids depending on which shell a Launch
        // Services launch would resolve it to.
        var startInfo = new ProcessStartInfo(ShellPath);
        startInfo.ArgumentList.Add(helperPath);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;

        // Disposing releases only the Process handle; the helper keeps running after this process
        // exits. A null result throws, and InstallAsync catches it.
        using var process = Process.Start(startInfo)
                           ?? throw new InvalidOperationException($"Failed to start the update helper '{helperPath}'.");

        _logger.Info("Update helper started.", helperPath, helperLogPath, process.Id);
    }

    /// <summary>
    /// Every interpolated value goes through PosixShell.Quote. The $$ raw string uses {{ }} for
    /// interpolation, so the single braces of the shell function stay literal.
    /// </summary>
    private string BuildSwapScript(StagedBundle staged, string mountPoint, string backupPath, string logPath)
    {
        var script =
            $$"""
            #!/bin/sh
            # Generated by LanneTec (MacSetupInstaller). Replaces the installed bundle with the
            # staged one once the app has quit, then relaunches it.
            set -u

            app_pid={{PosixShell.Quote(Environment.ProcessId.ToString())}}
            staged={{PosixShell.Quote(staged.StagedBundlePath)}}
            target={{PosixShell.Quote(staged.TargetBundlePath)}}
            backup={{PosixShell.Quote(backupPath)}}
            mount_point={{PosixShell.Quote(mountPoint)}}

            exec >>{{PosixShell.Quote(logPath)}} 2>&1
            echo "--- $(date -u '+%Y-%m-%dT%H:%M:%SZ') swapping $target"

            cleanup() {
                rm -rf "$staged"
                /usr/bin/hdiutil detach "$mount_point" -quiet 2>/dev/null || true
            }

            # The app flushes logs and unmounts the drive on its way out, so give it room; a
            # process still alive after this either hung or was never ours to wait for, and
            # swapping the bundle underneath a running app is worse than not updating.
            waited=0
            while kill -0 "$app_pid" 2>/dev/null; do
                waited=$((waited + 1))
                if [ "$waited" -ge 600 ]; then
                    echo "timed out waiting for pid $app_pid; aborting"
                    cleanup
                    exit 1
                fi
                sleep 0.1
            done

            rm -rf "$backup"
            if ! mv "$target" "$backup"; then
                echo "could not move the installed bundle aside; aborting"
                cleanup
                exit 1
            fi

            if ! mv "$staged" "$target"; then
                echo "could not move the new bundle into place; restoring the previous one"
                mv "$backup" "$target" || echo "RESTORE FAILED - the previous bundle is at $backup"
                /usr/bin/hdiutil detach "$mount_point" -quiet 2>/dev/null || true
                exit 1
            fi

            # The bundle came from a downloaded image, so it carries the quarantine flag; left
            # in place it makes the relaunch look like a first run of an unknown app.
            /usr/bin/xattr -dr com.apple.quarantine "$target" 2>/dev/null || true

            rm -rf "$backup"
            /usr/bin/hdiutil detach "$mount_point" -quiet 2>/dev/null || true

            /usr/bin/open -n "$target"
            echo "relaunched $target"

            """;

        // A raw string takes the source file's line endings, and a stray \r would become part of
        // each shell command.
        return script.Replace("\r\n", "\n");
    }

    /// <summary>
    /// Opening the volume directory shows it in Finder. The image stays mounted so the user can
    /// copy the bundle without downloading it again.
    /// </summary>
    private async Task<SetupInstallResult> RevealMountPointAsync(string mountPoint, CancellationToken cancellationToken)
    {
        _logger.Info("Opening the mounted disk image for a manual install.", mountPoint);

        var result = await MacCommand.RunAsync(OpenPath, [mountPoint], CommandTimeout, cancellationToken).ConfigureAwait(false);
        return result.Succeeded
            ? new SetupInstallResult(SetupInstallOutcome.RevealedToUser, mountPoint)
            : SetupInstallResult.Failed($"Failed to open '{mountPoint}': {result.StandardError}");
    }

    /// <summary>
    /// open -R reveals the file in Finder instead of opening it.
    /// </summary>
    private async Task<SetupInstallResult> RevealDiskImageAsync(string diskImagePath, string reason, CancellationToken cancellationToken)
    {
        _logger.Warn("Revealing the downloaded disk image in Finder instead of installing it.", diskImagePath, reason);

        var result = await MacCommand.RunAsync(OpenPath, ["-R", diskImagePath], CommandTimeout, cancellationToken).ConfigureAwait(false);
        return result.Succeeded
            ? new SetupInstallResult(SetupInstallOutcome.RevealedToUser, diskImagePath)
            : SetupInstallResult.Failed($"Failed to reveal '{diskImagePath}': {result.StandardError}");
    }

    /// <summary>
    /// Best-effort cleanup: a failure is logged and never thrown.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception e)
        {
            _logger.Warn("Failed to remove a staging directory.", path, e.Message);
        }
    }

    /// <summary>
    /// Pairs the hidden staged copy with the installed bundle it will replace.
    /// </summary>
    private sealed record StagedBundle(string StagedBundlePath, string TargetBundlePath);
}
