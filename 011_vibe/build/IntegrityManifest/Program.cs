// Writes the integrity manifest of the program's install: one line per file installed beside the program,
// "<sha-256 hex> <size> <relative path>", size and hash being the PE-aware digest of AppIntegrityPeDigest.
// Usage: IxraRia.IntegrityManifest <file list> <manifest>; each line of the file list is "<source path>|<relative path>".
// The manifest is only rewritten when its content changes.
using System.Text;
using IxraRia.Integrity;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: IxraRia.IntegrityManifest <file list> <manifest>");
    return 2;
}

var manifest = new StringBuilder();
var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
foreach (string line in File.ReadAllLines(args[0]))
{
    string[] parts = line.Split('|');
    if (parts.Length != 2)
        continue;

    string relativePath = parts[1].Replace('\\', '/');
    if (!seen.Add(relativePath))
        continue;

    AppIntegrityPeDigest.Digest digest = AppIntegrityPeDigest.Compute(Path.GetFullPath(parts[0]), computeHash: true);
    manifest.Append(Convert.ToHexString(digest.Sha256!)).Append(' ')
            .Append(digest.ContentLength).Append(' ')
            .Append(relativePath).Append('\n');
}

string content = manifest.ToString();
if (!File.Exists(args[1]) || File.ReadAllText(args[1]) != content)
    File.WriteAllText(args[1], content);

Console.WriteLine($"Integrity manifest: {seen.Count} files.");
return 0;
