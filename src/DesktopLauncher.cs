using System.Diagnostics;
using System.IO;

namespace ElraRo;

static class DesktopLauncher
{
    // Setup runs elevated; explorer.exe hands the start to the desktop shell, so the app runs with the user's own rights.
    public static void Launch(string folder)
    {
        var app = Path.Combine(folder, "Rift CS2 Optimizer.exe");
        if (!File.Exists(app)) throw new FileNotFoundException("Rift CS2 Optimizer.exe is not installed.", app);
        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        using var process = Process.Start(new ProcessStartInfo(explorer) { ArgumentList = { app }, WorkingDirectory = folder, UseShellExecute = false });
    }
}
