/*
 * Reads and writes the per-user light/dark theme values under one registry key, and maps an
 * app-level mode setting onto that system state. SetWindows writes both values, reads them back,
 * restores the previous values on any failure, and only then sends the theme-change notification.
 */
using Microsoft.Win32;

namespace BelreVel;

public static class Appearance
{
    const string Path = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    public static bool WindowsDark()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Path);
        // A stored value of 0 means dark. If the key exists but has no value, the default of 1
        // reads as light.
        return Convert.ToInt32(key?.GetValue("AppsUseLightTheme", 1)) == 0;
    }

    /// <summary>
    /// Only "dark" and "light" force the result. Any other mode string, including null, falls back
    /// to systemDark.
    /// </summary>
    public static bool IsDark(string mode, bool systemDark) => mode switch
    { "dark" => true, "light" => false, _ => systemDark };

    public static void SetWindows(bool dark)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Path, true);
        // The previous values are captured before anything is written so the catch block can
        // restore them. A null here means the value did not exist, so rollback deletes it again.
        var app = key.GetValue("AppsUseLightTheme"); var system = key.GetValue("SystemUsesLightTheme");
        try
        {
            key.SetValue("AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
            key.SetValue("SystemUsesLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
            // Both values are read back, and a mismatch is treated as a failure that goes through
            // the same rollback.
            if (Convert.ToInt32(key.GetValue("AppsUseLightTheme")) != (dark ? 0 : 1) ||
                Convert.ToInt32(key.GetValue("SystemUsesLightTheme")) != (dark ? 0 : 1))
                throw new Exception("Windows did not accept the appearance change.");
        }
        catch
        {
            if (app is null) key.DeleteValue("AppsUseLightTheme", false);
            else key.SetValue("AppsUseLightTheme", app, RegistryValueKind.DWord);
            if (system is null) key.DeleteValue("SystemUsesLightTheme", false);
            else key.SetValue("SystemUsesLightTheme", system, RegistryValueKind.DWord);
            // Rethrows the original exception after the rollback, so callers still see the
            // failure.
            throw;
        }
        // Reached only after a verified write. It sends the ImmersiveColorSet notification with a
        // 1500 ms timeout and discards the result.
        SendMessageTimeout(new IntPtr(0xffff), 0x001a, IntPtr.Zero, "ImmersiveColorSet", 2, 1500, out _);
    }
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageTimeout",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, string lParam, uint flags,
        uint timeout, out IntPtr result);
}
