/*
 * Decides whether the current machine meets the minimum Windows version and architecture, and
 * holds the bilingual message to show when it does not.
 */
namespace BelreVel;

public static class Compatibility
{
    public const string Requirement = "This Rift CS2 Beta build needs x64 Windows 10 (1607+) or Windows 11. Windows 7/8, 32-bit Windows and ARM are not supported by this package. Individual tools may require newer Windows.\n\nاین نسخه ریفت CS2 بتا به ویندوز ۱۰ (1607 به بعد) یا ۱۱ با معماری x64 نیاز دارد. ویندوز ۷/۸، نسخه ۳۲ بیتی و ARM در این بسته پشتیبانی نمی\u200Cشوند. ابزارها ممکن است ویندوز جدیدتری نیاز داشته باشند.";
    /// <summary>
    /// Major and build are tested separately. Major 10, build 19045, X64 passes. Major 10, build
    /// 10586 fails. X86 or Arm64 fail whatever the version.
    /// </summary>
    public static bool CanRun(int major, int build, System.Runtime.InteropServices.Architecture architecture) =>
        major >= 10 && build >= 14393 && architecture == System.Runtime.InteropServices.Architecture.X64;
    public static bool CanRunHere => CanRun(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Build,
        System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
}
