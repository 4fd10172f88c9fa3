/*
 * Installs a zip package into a local folder in two phases. First, every entry path, the target
 * folder and any previous installation are validated; then files are extracted, hashed and
 * recorded in a JSON manifest inside the folder. A later install into the same folder reads that
 * manifest, requires every recorded file to be unchanged, and deletes recorded files the new
 * package no longer contains. Callers supply progress reporting, an optional folder-protection
 * step, and a running-instance check, which run between validation and writing.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace BelreVel;

public sealed class InstallManifest
{
    /// <summary>
    /// CheckFolder compares a stored manifest's Product against this default and rejects the folder
    /// when they differ.
    /// </summary>
    public string Product { get; set; } = "BELREVEL-6c09f657";
    public string Version { get; set; } = Branding.Release;
    /// <summary>
    /// Maps each installed path, relative to the root, to its lowercase SHA-256 hex digest.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new();
}

public static class InstallCore
{
    const string Application = "Rift CS2 Optimizer.exe";
    /// <summary>
    /// 4L &lt;&lt; 30 is 4,294,967,296 bytes, compared against the summed uncompressed entry
    /// lengths.
    /// </summary>
    const long MaximumPackageBytes = 4L << 30;

    public static string ExistingManifest(string folder) => Path.Combine(folder, ".calmelio-install.json");

    public static void Install(Stream package, string folder, Action<int, string> progress, Action<string>? protect, Action checkNotRunning)
    {
        progress(0, "");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var old = CheckFolder(root);
        // leaveOpen is true, so disposing the archive leaves the caller's package stream open.
        using var zip = new ZipArchive(package, ZipArchiveMode.Read, true);
        // Entries ending in '/' are directory records and are skipped; folders are created later
        // from the file paths.
        var entries = zip.Entries.Where(e => !e.FullName.EndsWith('/')).ToArray();
        var size = entries.Sum(e => e.Length);
        if (size > MaximumPackageBytes) throw new IOException("Installation package is too large.");
        var targets = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var name = entry.FullName;
            if (Path.IsPathRooted(name) || name.StartsWith('\\') || name.Any(c => c < ' ' || "\"<>|:*?".Contains(c)))
                throw new IOException("Invalid package path.");
            // Keys are resolved absolute paths compared case-insensitively, so "a.txt" and
            // "A.TXT", or "x/../a.txt", count as duplicates.
            if (!targets.TryAdd(Inside(root, name), entry)) throw new IOException("Duplicate package entry.");
        }
        if (!targets.ContainsKey(Path.Combine(root, Application))) throw new IOException("The application is missing from the package.");
        // Walks from each target up to, but not including, the root, rejecting any existing
        // reparse point. The root and its ancestors were already checked in CheckFolder.
        foreach (var target in targets.Keys)
            for (var path = target; path.Length > root.Length; path = Path.GetDirectoryName(path)!)
                if (Linked(path)) throw new IOException("Linked paths are not supported for installation.");

        Directory.CreateDirectory(root);
        protect?.Invoke(root);
        // Protection is applied first, and the running-instance check comes immediately before the
        // first write.
        checkNotRunning();
        var manifest = new InstallManifest();
        long written = 0;
        foreach (var (target, entry) in targets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var source = entry.Open())
            using (var file = File.Create(target)) source.CopyTo(file);
            manifest.Files[Path.GetRelativePath(root, target)] = Hash(target);
            written += entry.Length;
            // Extraction maps onto 0–95; for example, 300 of 1,000 bytes written reports 28.
            // Math.Max avoids division by zero when every entry is empty.
            progress((int)(95 * written / Math.Max(1, size)), entry.FullName);
        }
        // Runs only after all new files are written. Old paths still pass through Inside, so a
        // recorded path that escapes the root throws.
        foreach (var file in old?.Files.Keys.ToArray() ?? [])
            if (Inside(root, file) is var path && !targets.ContainsKey(path)) File.Delete(path);
        // The manifest is written last, after extraction and cleanup.
        File.WriteAllText(ExistingManifest(root), JsonSerializer.Serialize(manifest));
        progress(100, "");
    }

    /// <summary>
    /// Returns null for a missing or empty folder and the previous manifest for a verified
    /// installation; every other case throws.
    /// </summary>
    static InstallManifest? CheckFolder(string root)
    {
        if (root.StartsWith(@"\\") || OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(root)!).DriveType == DriveType.Network)
            throw new IOException("Choose a local folder. Setup cannot install onto a server or network share.");
        // Rejects a drive root and any folder equal to a special-folder path such as Desktop,
        // compared case-insensitively. Special folders with empty paths are skipped.
        if (root == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root)!) || Enum.GetValues<Environment.SpecialFolder>().Select(Environment.GetFolderPath)
                .Any(system => system.Length > 0 && root.Equals(Path.TrimEndingDirectorySeparator(system), StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Choose a dedicated application folder.");
        // Checks the root itself and every ancestor up to the drive root for reparse points.
        for (var path = root; path != null; path = Path.GetDirectoryName(path))
            if (Linked(path)) throw new IOException("Linked installation paths are not supported. Choose a regular local folder.");
        if (File.Exists(root)) throw new IOException("Choose a regular installation folder.");
        if (!Directory.Exists(root)) return null;
        if (!File.Exists(ExistingManifest(root)))
            return Directory.EnumerateFileSystemEntries(root).Any()
                ? throw new IOException("Choose an empty folder, or an existing installed Rift CS2 Beta folder.") : null;
        InstallManifest? manifest;
        // An unparseable manifest becomes null and falls into the different-application error
        // below.
        try { manifest = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(ExistingManifest(root))); }
        catch (JsonException) { manifest = null; }
        if (manifest?.Product != new InstallManifest().Product) throw new IOException("This folder belongs to a different application.");
        // Every recorded file must exist, must not be a reparse point, and must match its recorded
        // hash.
        foreach (var (file, hash) in manifest.Files)
            if (Inside(root, file) is var path && (!File.Exists(path) || Linked(path) || !Hash(path).Equals(hash, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder.");
        return manifest;
    }

    static string Inside(string root, string relative)
    {
        // Example: root C:\App with "..\x.dll" resolves to C:\x.dll and is rejected. The trailing
        // separator in the check also rejects C:\AppData\... and the root itself.
        var path = Path.GetFullPath(Path.Combine(root, relative));
        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? path : throw new IOException("Package path escapes the installation folder.");
    }

    /// <summary>
    /// Attributes of -1 count as not linked, so nonexistent paths pass this check.
    /// </summary>
    static bool Linked(string path) => new FileInfo(path).Attributes is var attributes && (int)attributes != -1 && attributes.HasFlag(FileAttributes.ReparsePoint);

    static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(file));
    }
}
