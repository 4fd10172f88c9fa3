using System.Windows;
using BelreVel;

namespace ElraRo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!Compatibility.CanRunHere)
        {
            MessageBox.Show(Compatibility.Requirement, Branding.Title(false), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        VisualTheme.Apply(Resources, Appearance.WindowsDark());
        var window = new SetupWindow();
        try
        {
            switch (e.Args)
            {
            case ["--verify-configuration", var output]: window.VerifyConfiguration(output); break;
            case ["--design-preview", var folder]: window.DesignPreview(folder); break;
            default: window.Show(); return;
            }
            Shutdown(0);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            Shutdown(1);
        }
    }
}
