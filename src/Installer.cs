namespace BelreVel;

public sealed class InstallManifest
{
    public string Product { get; set; } = "BELREVEL-6c09f657";
    public string Version { get; set; } = "1.2.10";
    public Dictionary<string, string> Files { get; set; } = new();
}
