using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BelreVel;

public sealed class InstallCoreTests : IDisposable
{
    const string App = "Rift CS2 Optimizer.exe";
    readonly string folder = Path.Combine(Path.GetTempPath(), "rift-install-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        foreach (var path in new[] { folder, folder + "-target" })
            if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    internal static MemoryStream Package(params (string Name, string Text)[] files)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        stream.Position = 0;
        return stream;
    }

    void Install(Stream package) => InstallCore.Install(package, folder, (_, _) => { }, null, () => { });

    InstallManifest Manifest() => JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(InstallCore.ExistingManifest(folder)))!;

    [Fact]
    public void FreshInstallWritesFilesAndManifest()
    {
        var progress = new List<int>();
        var protectedFolders = new List<string>();
        InstallCore.Install(Package((App, "app"), ("data/", ""), ("data/a.txt", "a")), folder, (n, _) => progress.Add(n), protectedFolders.Add, () => { });

        Assert.Equal("app", File.ReadAllText(Path.Combine(folder, App)));
        Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "data", "a.txt")));
        var files = Manifest().Files;
        Assert.Equal(2, files.Count);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("a"u8)), files[Path.Combine("data", "a.txt")]);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("app"u8)), files[App]);
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(100, progress[^1]);
        Assert.Equal([folder], protectedFolders);
    }

    [Fact]
    public void UpgradeRemovesFilesTheNewPackageLacks()
    {
        Install(Package((App, "app 1"), ("old.txt", "old")));
        Install(Package((App, "app 2")));

        Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
        Assert.Equal("app 2", File.ReadAllText(Path.Combine(folder, App)));
        Assert.Equal([App], Manifest().Files.Keys);
    }

    [Theory]
    [InlineData("foreign files", "Choose an empty folder, or an existing installed Rift CS2 Beta folder.")]
    [InlineData("other product", "This folder belongs to a different application.")]
    [InlineData("changed file", "An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder.")]
    [InlineData("escaping entry", "Package path escapes the installation folder.")]
    [InlineData("duplicate entry", "Duplicate package entry.")]
    [InlineData("no app", "The application is missing from the package.")]
    [InlineData("linked folder", "Linked installation paths are not supported. Choose a regular local folder.")]
    public void RefusalsLeaveTheFolderAsItWas(string situation, string message)
    {
        var package = Package((App, "new app"));
        switch (situation)
        {
        case "foreign files":
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine");
            break;
        case "other product":
            Directory.CreateDirectory(folder);
            File.WriteAllText(InstallCore.ExistingManifest(folder), "{\"Product\":\"SOMEONE-ELSE\"}");
            break;
        case "changed file":
            Install(Package((App, "app")));
            File.WriteAllText(Path.Combine(folder, App), "patched");
            break;
        case "escaping entry": package = Package((App, "app"), ("../outside.txt", "x")); break;
        case "duplicate entry": package = Package((App, "app"), (App.ToUpperInvariant(), "app")); break;
        case "no app": package = Package(("readme.txt", "x")); break;
        case "linked folder":
            Directory.CreateDirectory(folder + "-target");
            Directory.CreateSymbolicLink(folder, folder + "-target");
            break;
        }
        var before = Snapshot();

        var error = Assert.Throws<IOException>(() => InstallCore.Install(package, folder, (_, _) => { },
            _ => Assert.Fail("protected"), () => Assert.Fail("wrote")));

        Assert.Equal(message, error.Message);
        Assert.Equal(before, Snapshot());
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(folder)!, "outside.txt")));
    }

    string Snapshot() => !Directory.Exists(folder) ? "no folder" : string.Join("\n",
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order().Select(f => f + "=" + File.ReadAllText(f)));
}
