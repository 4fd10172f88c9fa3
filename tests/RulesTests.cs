using System.Runtime.InteropServices;
using BelreVel;

public class RulesTests
{
    [Fact]
    public void CompatibilityNeedsX64Windows10Build14393()
    {
        Assert.True(Compatibility.CanRun(10, 14393, Architecture.X64));
        Assert.False(Compatibility.CanRun(10, 10586, Architecture.X64));
        Assert.False(Compatibility.CanRun(6, 9600, Architecture.X64));
        Assert.False(Compatibility.CanRun(10, 22631, Architecture.Arm64));
        Assert.False(Compatibility.CanRun(10, 22631, Architecture.X86));
    }

    [Fact]
    public void AppearanceModeOverridesTheSystem()
    {
        Assert.True(Appearance.IsDark("dark", false));
        Assert.False(Appearance.IsDark("light", true));
        Assert.True(Appearance.IsDark("system", true));
        Assert.False(Appearance.IsDark("system", false));
    }
}
