using System.Text.RegularExpressions;
using IxraRia.Common.Extensions;
using IxraRia.Common.IO;

namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// Where a practice's Drive state lives under the original, practice-owned root.
/// </summary>
public sealed class LegacyDriveLayout
{
    /// <summary>The <c>{firm}-{user}.tree</c> file.</summary>
    public required string TreeFilePath { get; init; }

    /// <summary>The blobs folder.</summary>
    public required string BlobsFolder { get; init; }

    /// <summary>The outcome folder.</summary>
    public required string OutcomeFolder { get; init; }

    /// <summary>The per-account commits folder under the outcome folder.</summary>
    public required string CommitsFolder { get; init; }

    /// <summary>The legacy layout for one practice and one account.</summary>
    public static LegacyDriveLayout Create(string legacyDataFolder, string firm, string userId)
    {
        var outcomeFolder = legacyDataFolder.Combine("outcome");

        return new LegacyDriveLayout
               {
                   TreeFilePath = legacyDataFolder.Combine($"{firm}-{userId}.tree"),
                   BlobsFolder = legacyDataFolder.Combine("blobs"),
                   OutcomeFolder = outcomeFolder,
                   // firm could contain "/", but never userId, so sanitized path is needed here.
                   CommitsFolder = outcomeFolder.Combine("commits").Combine(FileUtils.MakeValidFileName($"{firm}-{userId}"))
               };
    }

    /// <summary>
    /// Splits a tree file's name, <c>{firm}-{userId}</c>, into its parts. A practice name may
    /// itself contain hyphens; the user id is the numeric suffix.
    /// </summary>
    private static readonly Regex TreeFileNameParser = new(@"^(?<firm>.+)-(?<user>\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// Every practice/account that has a legacy tree file under <paramref name="legacyDataFolder"/>.
    /// </summary>
    public static IReadOnlyList<LegacyProfile> DiscoverProfiles(string legacyDataFolder)
    {
        // When no legacy folder exists there is nothing to migrate, so discovery returns an empty
        // list and never lets EnumerateFiles throw.
        if (!Directory.Exists(legacyDataFolder)) return [];

        var profiles = new List<LegacyProfile>();
        // Only the top level is searched, so tree files in subfolders are never discovered.
        foreach (var treePath in Directory.EnumerateFiles(legacyDataFolder, "*.tree"))
        {
            var fileName = Path.GetFileNameWithoutExtension(treePath);
            // The firm group is greedy, so "a-b-12" splits into firm "a-b" and user "12". A name
            // without a numeric suffix is skipped, and one odd file never stops discovery of the
            // rest.
            var match = TreeFileNameParser.Match(fileName);
            if (!match.Success) continue;

            // These are the raw values. Create rebuilds the tree path from them, so it names the
            // enumerated file, and only the commits folder name is sanitized.
            var firm = match.Groups["firm"].Value;
            var userId = match.Groups["user"].Value;

            profiles.Add(new LegacyProfile
                         {
                             Firm = firm,
                             UserId = userId,
                             TreeLastWriteUtc = File.GetLastWriteTimeUtc(treePath),
                             Layout = Create(legacyDataFolder, firm, userId)
                         });
        }

        return profiles;
    }
}
