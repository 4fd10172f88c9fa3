using System.Reflection.PortableExecutable;
using BelreVel;
using ElraRo;

public sealed class PayloadTests : IDisposable
{
    readonly string setup = Path.Combine(Path.GetTempPath(), "rift-setup-test-" + Guid.NewGuid().ToString("N") + ".exe");
    readonly string folder = Path.Combine(Path.GetTempPath(), "rift-payload-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        File.Delete(setup);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // A made-up setup as the build step packs it: any PE file, the package, the trailer.
    static MemoryStream Packed(byte[] package, long offsetShift = 0)
    {
        var file = new MemoryStream();
        file.Write(File.ReadAllBytes(typeof(PayloadTests).Assembly.Location));
        var offset = file.Length;
        file.Write(package);
        var trailer = new BinaryWriter(file);
        trailer.Write(offset + offsetShift);
        trailer.Write((long)package.Length);
        trailer.Write("RIFTPKG1"u8);
        return file;
    }

    // What Authenticode signing adds: zero padding, a certificate table, and the security directory pointing at it.
    static MemoryStream Signed(MemoryStream file, int padding, int rangeShift = 0)
    {
        file.Write(new byte[padding]);
        var table = file.Length;
        file.Write(Enumerable.Repeat((byte)0xA5, 40).ToArray());
        file.Position = 0;
        var headers = new PEHeaders(file);
        file.Position = headers.PEHeaderStartOffset + (headers.PEHeader!.Magic == PEMagic.PE32Plus ? 112 : 96) + 4 * 8;
        var directory = new BinaryWriter(file);
        directory.Write((uint)table);
        directory.Write((uint)(40 + rangeShift));
        return file;
    }

    byte[] InstallFrom(MemoryStream file)
    {
        File.WriteAllBytes(setup, file.ToArray());
        using (var package = Payload.Open(setup))
            InstallCore.Install(package, folder, (_, _) => { }, null, () => { });
        return File.ReadAllBytes(Path.Combine(folder, "Rift CS2 Optimizer.exe"));
    }

    static byte[] Package() => InstallCoreTests.Package(("Rift CS2 Optimizer.exe", "the app")).ToArray();

    [Fact]
    public void PackedSetupInstallsItsPackage() =>
        Assert.Equal("the app"u8.ToArray(), InstallFrom(Packed(Package())));

    [Fact]
    public void SignedSetupStillOpens() =>
        Assert.Equal("the app"u8.ToArray(), InstallFrom(Signed(Packed(Package()), 4)));

    [Theory]
    [InlineData("no trailer", "Installer package is missing or damaged. Copy the complete installer again.")]
    [InlineData("wrong offset", "Invalid installer package range.")]
    [InlineData("long padding", "Invalid installer padding.")]
    [InlineData("wrong signature size", "Invalid installer signature range.")]
    public void DamagedSetupsAreRefused(string damage, string message)
    {
        var file = damage switch
        {
            "no trailer" => new MemoryStream(File.ReadAllBytes(typeof(PayloadTests).Assembly.Location)),
            "wrong offset" => Packed(Package(), 1),
            "long padding" => Signed(Packed(Package()), 8),
            _ => Signed(Packed(Package()), 0, 1),
        };
        Assert.Equal(message, Assert.Throws<IOException>(() => InstallFrom(file)).Message);
        Assert.False(Directory.Exists(folder));
    }
}
