/*
 * Installs the application from a payload embedded in the running executable into a chosen local
 * folder, registers it with Windows, and then offers to launch it. Render rebuilds the whole
 * window body from the fields persian, appearance, installedPath and the desktop checkbox state,
 * so language switches, completion and the self-checks all go through it. Install checks the
 * target against any registered installation and against running copies, runs InstallCore.Install
 * on a background task with progress marshalled back to the UI, then calls Register and Complete.
 * The busy flag blocks closing, language and theme changes and re-entry while an install runs.
 * VerifyConfiguration and DesignPreview drive these same paths as self-checks and screenshot
 * capture.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using BelreVel;

namespace ElraRo;

public sealed class SetupWindow : Window
{
    /// <summary>
    /// Message translates an exception only when its text matches a key here exactly, so any change
    /// to the wording of a thrown message must be copied here too. VerifyMessages checks that every
    /// key maps to text in Arabic script.
    /// </summary>
    static readonly Dictionary<string,string> PersianMessages = new()
    {
        ["Choose a local folder. Setup cannot install onto a server or network share."] = "یک پوشهٔ محلی انتخاب کن. نصب‌کننده روی سرور یا پوشهٔ اشتراکی شبکه نصب نمی‌کند.",
        ["Choose a dedicated application folder."] = "یک پوشهٔ جداگانه برای برنامه انتخاب کن.",
        ["Linked installation paths are not supported. Choose a regular local folder."] = "مسیر نصب پیوندی (Linked) پشتیبانی نمی‌شود. یک پوشهٔ محلی معمولی انتخاب کن.",
        ["This folder belongs to a different application."] = "این پوشه مال برنامهٔ دیگری است.",
        ["Choose an empty folder, or an existing installed Rift CS2 Beta folder."] = "یک پوشهٔ خالی، یا پوشه‌ای که ریفت CS2 بتا الان در آن نصب است، انتخاب کن.",
        ["An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder."] = "یکی از فایل‌های نصب‌شده بیرون از نصب‌کننده تغییر کرده است. اول ریفت CS2 بتا را از Installed apps حذف کن، بعد آن را در یک پوشهٔ جدید نصب کن.",
        ["Installation package is too large."] = "بستهٔ نصب بیش از حد بزرگ است.",
        ["Invalid package path."] = "مسیر یکی از فایل‌های بستهٔ نصب معتبر نیست.",
        ["Package path escapes the installation folder."] = "یکی از فایل‌های بستهٔ نصب به بیرون از پوشهٔ نصب اشاره می‌کند.",
        ["Linked paths are not supported for installation."] = "مسیرهای پیوندی (Linked) برای نصب پشتیبانی نمی‌شوند.",
        ["Choose a regular installation folder."] = "یک پوشهٔ نصب معمولی انتخاب کن.",
        ["Duplicate package entry."] = "بستهٔ نصب فایل تکراری دارد.",
        ["The application is missing from the package."] = "خود برنامه در بستهٔ نصب نیست.",
        ["Installer package is missing or damaged. Copy the complete installer again."] = "بستهٔ داخل نصب‌کننده نیست یا آسیب دیده است. فایل کامل نصب‌کننده را دوباره کپی کن.",
        ["Invalid installer package range."] = "بستهٔ داخل نصب‌کننده آسیب دیده است. فایل کامل نصب‌کننده را دوباره کپی کن.",
        ["Invalid installer padding."] = "بستهٔ داخل نصب‌کننده آسیب دیده است. فایل کامل نصب‌کننده را دوباره کپی کن.",
        ["Invalid installer signature range."] = "امضای نصب‌کننده آسیب دیده است. فایل کامل نصب‌کننده را دوباره کپی کن.",
        ["Installer path unavailable."] = "مسیر فایل نصب‌کننده پیدا نشد."
    };
    /// <summary>
    /// Single content root under the scroll viewer. Render clears and refills it, so the control
    /// fields below are replaced on every render and references from an earlier render no longer
    /// belong to the window.
    /// </summary>
    readonly StackPanel body = new() { Margin = new Thickness(34) };
    TextBox? folder;
    CheckBox? desktop;
    /// <summary>
    /// launchOnFinish holds the Launch checkbox choice, so the completion page keeps it when it is
    /// rebuilt after a language switch.
    /// </summary>
    bool persian, busy, launchOnFinish = true;
    Border? progressPanel;
    ProgressTrack? progress;
    TextBlock? percent, phase;
    /// <summary>
    /// Index into the theme combo box: 0 follows Windows, 1 is dark and 2 is light, matching the
    /// ItemsSource order built in Render.
    /// </summary>
    int appearance;
    TextBlock? status;
    Button? install;
    /// <summary>
    /// A non-null value means installation has finished. Render then draws the completion page
    /// instead of the form, and late progress reports are ignored.
    /// </summary>
    string? installedPath;
    CheckBox? launch;
    Button? finish;
    /// <summary>
    /// Register calls this to tell the shell that shortcuts and file associations have changed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId,uint flags,nint item1,nint item2);
    public static string DefaultInstallFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rift CS2 Optimizer");

    /// <summary>
    /// Runs every self-check, then confirms the default folder and the window titles in both
    /// languages. It writes a PASS summary as JSON to output. Any mismatch throws before the file
    /// is written.
    /// </summary>
    internal void VerifyConfiguration(string output)
    {
        Payload.Verify();
        // VerifyCompletion ends by rendering the form for the default folder with installedPath
        // cleared, so the folder checks below read a fresh form.
        VerifyCompletion();
        VerifyInstallationGuard();
        VerifyProtection();
        VerifyChosenFolder();
        VerifyMessages();
        var installationFolder = DefaultInstallFolder;
        using var existing = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelreVel");
        // Skipped when an uninstall entry exists, because the constructor then opens at the
        // registered location instead of the default.
        if (existing is null && folder!.Text != installationFolder) throw new Exception("Wrong default install folder.");
        var expectedPersianTitle = Branding.Title(true) + " · نصب";
        // Renders Persian and then English, so the window is left in English after the check.
        persian = true; Render(installationFolder);
        if (Title != expectedPersianTitle || folder!.Text != installationFolder) throw new Exception("Persian setup configuration mismatch.");
        persian = false; Render(installationFolder);
        if (Title != Branding.Title(false) + " · Setup") throw new Exception("English setup configuration mismatch.");
        File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new {
            Status = "PASS", InstallFolder = installationFolder, Is64BitProcess = Environment.Is64BitProcess, Title, PersianTitle = expectedPersianTitle }));
    }

    /// <summary>
    /// Builds a throwaway tree in the temp folder and checks ChosenFolder against it. A folder
    /// holding the manifest is kept (trailing separator trimmed), a folder already carrying the
    /// default name is kept, and any other folder, including the drive root, gets the default name
    /// appended.
    /// </summary>
    static void VerifyChosenFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "calmelio-setup-choose-" + Guid.NewGuid().ToString("N"));
        var install = Path.Combine(root, "Games", "Rift");
        var existing = Path.Combine(root, "Rift CS2 Optimizer");
        Directory.CreateDirectory(install);
        Directory.CreateDirectory(existing);
        try
        {
            // Creates the marker file that this check expects ChosenFolder to recognise as an
            // existing installation.
            File.WriteAllText(Path.Combine(install, ".calmelio-install.json"), "{}");
            if (ChosenFolder(install + Path.DirectorySeparatorChar) != install ||
                ChosenFolder(existing) != existing ||
                ChosenFolder(root) != Path.Combine(root, "Rift CS2 Optimizer") ||
                ChosenFolder(Path.GetPathRoot(root)!) != Path.Combine(Path.GetPathRoot(root)!, "Rift CS2 Optimizer"))
                throw new Exception("Chosen folder mismatch.");
        }
        finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// In Persian mode each key must come back changed and contain at least one character in
    /// U+0600–U+06FF. In English mode the text must pass through unchanged. The finally block
    /// restores the caller's language.
    /// </summary>
    void VerifyMessages()
    {
        var originalPersian = persian;
        try
        {
            persian = true;
            foreach (var message in PersianMessages.Keys.Append("An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder."))
            {
                var result = Message(new IOException(message));
                if (result != message && result.Any(c => c is >= '\u0600' and <= '\u06ff')) continue;
                throw new Exception("Setup message without Persian: " + message);
            }
            persian = false;
            if (Message(new IOException("An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder.")) != "An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder.")
                throw new Exception("English setup message changed.");
        }
        finally { persian = originalPersian; }
    }
    static void VerifyProtection()
    {
        // The default folder must count as Program Files, while a folder of the same name under
        // temp must not.
        if (!InsideProgramFiles(DefaultInstallFolder) || InsideProgramFiles(Path.Combine(Path.GetTempPath(), "Rift CS2 Optimizer")))
            throw new Exception("Program Files detection mismatch.");
        // Applies Protect to a temp folder holding one file, then reads back the rules.
        // Inheritance must be cut off and Users must have read and execute. Only Administrators
        // and SYSTEM may hold create, delete or change-permission rights, and the file must carry
        // exactly three rules, all inherited.
        var directory = Path.Combine(Path.GetTempPath(), "calmelio-setup-acl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "inside.txt"), "x");
        var directoryInfo = new DirectoryInfo(directory);
        try
        {
            Protect(directory);
            var acl = directoryInfo.GetAccessControl();
            var rules = acl.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
            bool Allows(WellKnownSidType sid,FileSystemRights rights) => rules.Any(r => r.IdentityReference.Equals(new SecurityIdentifier(sid,null)) &&
                r.AccessControlType==AccessControlType.Allow && (r.FileSystemRights & rights)==rights);
            var writers = rules.Where(r => r.AccessControlType==AccessControlType.Allow && (r.FileSystemRights&(FileSystemRights.CreateFiles|FileSystemRights.Delete|FileSystemRights.ChangePermissions))!=0).Select(r=>r.IdentityReference).ToArray();
            var fileRules = new FileInfo(Path.Combine(directory,"inside.txt")).GetAccessControl().GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
            if (!acl.AreAccessRulesProtected || !Allows(WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute) ||
                writers.Any(w=>!w.Equals(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)) && !w.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null))) ||
                fileRules.Length!=3 || fileRules.Any(r=>!r.IsInherited)) throw new Exception("Install folder protection mismatch.");
        }
        finally
        {
            // The protected ACL leaves the current user no write rights of their own. The ACL is
            // therefore first replaced with one that grants the current user full control, so the
            // recursive delete can remove the folder and its file.
            var cleanup = new DirectorySecurity();
            cleanup.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            directoryInfo.SetAccessControl(cleanup);
            Directory.Delete(directory,true);
        }
    }
    /// <summary>
    /// OtherInstallation must return null for the same folder, even with a trailing separator. It
    /// must return the registered folder when the target is elsewhere, and return null when the
    /// registered folder has no manifest or is null.
    /// </summary>
    static void VerifyInstallationGuard()
    {
        var directory = Path.Combine(Path.GetTempPath(), "calmelio-setup-guard-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            File.WriteAllText(Path.Combine(directory, ".calmelio-install.json"), "{}");
            if (OtherInstallation(directory,directory+Path.DirectorySeparatorChar) is not null ||
                OtherInstallation(directory,Path.Combine(directory,"..","elsewhere")) != directory ||
                OtherInstallation(Path.Combine(directory,"missing"),DefaultInstallFolder) is not null ||
                OtherInstallation(null,DefaultInstallFolder) is not null)
                throw new Exception("Existing installation guard mismatch.");
        }
        finally { Directory.Delete(directory,true); }
    }
    /// <summary>
    /// Captures eight PNGs: English and Persian, light and dark, each taken once mid-install and
    /// once on the completion page. Files are named installer-{en|fa}-{light|dark}.png and
    /// installer-finished-… for the completion page.
    /// </summary>
    internal void DesignPreview(string directory)
    {
        Directory.CreateDirectory(directory);
        Show();
        foreach (bool fa in new[] { false, true })
        foreach (bool dark in new[] { false, true })
        {
            // appearance is set to the combo index of the forced theme (1 dark, 2 light), so the
            // re-rendered combo box shows it.
            persian = fa; appearance=dark?1:2; VisualTheme.Apply(Application.Current.Resources, dark);
            ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;
            // Cleared so Render shows the install form again after the previous pass left the
            // completion page up.
            installedPath = null;
            // 56 is below 75, so the phase label reads the preparing-files text.
            Render(DefaultInstallFolder); Progress(56);
            status!.Text=L("Installing Rift CS2 Beta…","در حال نصب ریفت CS2 بتا…");
            UpdateLayout();
            DesignCapture.Write((FrameworkElement)Content, fa, Background!, Path.Combine(directory,$"installer-{(fa?"fa":"en")}-{(dark?"dark":"light")}.png"));
            Complete(DefaultInstallFolder);
            UpdateLayout();
            DesignCapture.Write((FrameworkElement)Content, fa, Background!, Path.Combine(directory,$"installer-finished-{(fa?"fa":"en")}-{(dark?"dark":"light")}.png"));
        }
        Close();
    }
    string L(string en,string fa) => persian?fa:en;
    /// <summary>
    /// Opens at the registered InstallLocation only while its manifest file still exists there.
    /// Otherwise it opens at the default Program Files folder.
    /// </summary>
    public SetupWindow()
    {
        Icon=BitmapFrame.Create(new Uri("pack://application:,,,/rift.ico"));
        Title=Branding.Name(false)+" · Setup";
        Width=680; Height=720; MinWidth=600; MinHeight=560;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;
        FontFamily=new FontFamily(new Uri("pack://application:,,,/"),"./Fonts/#IRANYekanWeb");
        SetResourceReference(BackgroundProperty,"BackgroundBrush");
        SetResourceReference(ForegroundProperty,"TextBrush");
        UseLayoutRounding=true; SnapsToDevicePixels=true;
        ThemeMode=Appearance.WindowsDark()?ThemeMode.Dark:ThemeMode.Light;
        var scroll=new ScrollViewer{Style=(Style)Application.Current.FindResource("ReservedScrollViewer"),Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        Content=scroll;
        using var key=Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelreVel");
        var existing=key?.GetValue("InstallLocation") as string;
        Render(existing!=null && File.Exists(InstallCore.ExistingManifest(existing)) ? existing : DefaultInstallFolder);
        // Cancelling Closing while busy keeps the window open until the background install and
        // registration have finished or failed.
        Closing += (_,e)=>{if(busy)e.Cancel=true;};
    }
    /// <summary>
    /// Appends to body in call order, so the order of calls in Render is the order shown on screen.
    /// The returned block lets callers restyle it.
    /// </summary>
    TextBlock Text(string en,string fa,int size=14){var t=new TextBlock{Text=L(en,fa),FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,16)};body.Children.Add(t);return t;}
    Button Button(string en,string fa,Action click){var b=new Button{Content=L(en,fa),Padding=new Thickness(18,10,18,10),Margin=new Thickness(0,8,0,8)};b.Click+=(_,_)=>click();body.Children.Add(b);return b;}
    /// <summary>
    /// Rebuilds the whole body in the current language. The bold and semibold weights are pushed
    /// into application resources, so styles that reference BodyWeight and StrongWeight update as
    /// well.
    /// </summary>
    void Render(string path)
    {
        FontWeight=persian?FontWeights.Bold:FontWeights.Normal;
        Application.Current.Resources["BodyWeight"]=FontWeight;
        Application.Current.Resources["StrongWeight"]=persian?FontWeights.Bold:FontWeights.SemiBold;
        // Read from the previous checkbox before the body is cleared and a new one is created, so
        // the desktop-shortcut choice survives re-renders.
        var shortcut=desktop?.IsChecked==true;
        Title=Branding.Title(persian)+L(" · Setup"," · نصب");
        body.Children.Clear();
        FlowDirection=persian?FlowDirection.RightToLeft:FlowDirection.LeftToRight;
        var top=new DockPanel{Margin=new Thickness(0,0,0,24)};
        body.Children.Add(top);
        var lang=new Button{Content=persian?"English":"فارسی",Padding=new Thickness(16,9,16,9),Margin=new Thickness(0)};
        DockPanel.SetDock(lang,Dock.Right);
        top.Children.Add(lang);
        lang.Click+=(_,_)=>{
            if(busy)return;
            persian=!persian;
            // Re-renders with the finished path, or with whatever is typed in the folder box, so
            // switching language does not lose the user's edit.
            Render(installedPath??folder!.Text);
        };
        var themes=new ComboBox{Style=(Style)FindResource("DarkSelect"),ItemsSource=new[]{L("System theme","تم سیستم"),L("Dark","تیره"),L("Light","روشن")},SelectedIndex=appearance,Width=150,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0)};
        top.Children.Add(themes);
        themes.SelectionChanged += (_,_) => {
            if(busy)return;
            appearance=themes.SelectedIndex;
            // "System" reads the Windows setting at the moment it is selected. It does not follow
            // later changes.
            var dark=appearance==1||(appearance==0&&Appearance.WindowsDark());
            VisualTheme.Apply(Application.Current.Resources, dark);
            ThemeMode=dark?ThemeMode.Dark:ThemeMode.Light;
        };
        var header=new DockPanel{Margin=new Thickness(0,0,0,16)};
        var logo=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/rift-logo.png")),Width=56,Height=56,Margin=new Thickness(0,0,14,0)};
        RenderOptions.SetBitmapScalingMode(logo,BitmapScalingMode.HighQuality);
        DockPanel.SetDock(logo,Dock.Left);
        header.Children.Add(logo);
        header.Children.Add(new TextBlock{Text=Branding.Title(persian),FontSize=28,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center});
        body.Children.Add(header);
        // The completion page shares the top bar and header. Everything below this line belongs to
        // the install form only.
        if(installedPath!=null){RenderCompletion();return;}

        Text("Beta release · Your feedback helps improve Rift.","نسخهٔ بتا · بازخوردت به بهتر شدن ریفت کمک می‌کنه.",14);
        Text("Your setup. Ready to play.","تنظیمات تو؛ آمادهٔ بازی.",17).SetResourceReference(TextBlock.ForegroundProperty,"MutedBrush");
        Text("Install location","مسیر نصب",12);
        // Paths stay left-to-right even in the Persian layout, so separators and drive letters
        // read correctly.
        folder=new TextBox{Text=path,Padding=new Thickness(14,12,14,12),FlowDirection=FlowDirection.LeftToRight,Margin=new Thickness(0,0,0,6)};
        body.Children.Add(folder);
        Button("Choose folder","انتخاب پوشه",()=>{
            if(busy)return;
            var dialog=new Microsoft.Win32.OpenFolderDialog{Title=L("Choose an empty Rift CS2 Beta installation folder","انتخاب پوشهٔ خالی برای نصب ریفت CS2 بتا")};
            // ChosenFolder appends the default folder name unless the pick already is an
            // installation or already has that name. For example, picking D:\Games yields
            // D:\Games\ followed by the default name.
            if(dialog.ShowDialog(this)==true) folder.Text=ChosenFolder(dialog.FolderName);
        });
        desktop=new CheckBox{Content=L("Add a desktop shortcut","افزودن میان‌بر دسکتاپ"),IsChecked=shortcut,Margin=new Thickness(0,16,0,18)};
        body.Children.Add(desktop);
        // Stays collapsed until Progress first runs.
        progressPanel=new Border{CornerRadius=new CornerRadius(16),Padding=new Thickness(22),Margin=new Thickness(0,6,0,16),Visibility=Visibility.Collapsed,BorderThickness=new Thickness(1)};
        progressPanel.SetResourceReference(Border.BackgroundProperty,"CardBrush");
        progressPanel.SetResourceReference(Border.BorderBrushProperty,"TileBorder");
        var progressStack=new StackPanel();
        progressPanel.Child=progressStack;
        body.Children.Add(progressPanel);
        var progressHeader=new DockPanel();
        progressStack.Children.Add(progressHeader);
        percent=new TextBlock{Text="0%",FontSize=42,FontWeight=FontWeights.Bold,FlowDirection=FlowDirection.LeftToRight};
        DockPanel.SetDock(percent,Dock.Right);
        progressHeader.Children.Add(percent);
        phase=new TextBlock{Text=L("PREPARING","آماده‌سازی"),FontSize=15,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
        phase.SetResourceReference(TextBlock.ForegroundProperty,"AccentBrush");
        progressHeader.Children.Add(phase);
        progress=new ProgressTrack{Height=20,Maximum=100,Margin=new Thickness(0,16,0,0)};
        progress.SetResourceReference(ProgressTrack.ForegroundProperty,"AccentBrush");
        progress.SetResourceReference(ProgressTrack.BackgroundProperty,"BadgeBrush");
        progressStack.Children.Add(progress);
        status=Text("Creates a Start menu shortcut and an Installed Apps entry.","میان‌بر منوی Start و گزینهٔ حذف در برنامه‌های نصب‌شده ایجاد می‌شود.",12);
        status.SetResourceReference(TextBlock.ForegroundProperty,"MutedBrush");
        // Errors thrown before Install's own try block (an existing installation elsewhere, a
        // running copy) arrive here. They are already localised with L and leave the controls
        // enabled.
        install=Button("Install "+Branding.Name(false),"نصب "+Branding.Name(true),async()=>{try{await Install();}catch(Exception e){status.Text=e.Message;}});
        install.Style=(Style)Application.Current.FindResource("PrimaryButton");
        install.HorizontalAlignment=HorizontalAlignment.Stretch;
    }
    /// <summary>
    /// Phase thresholds: 100 is ready, 95–99 finishing, 75–94 installing, and anything lower is
    /// preparing. For example, 80 shows the installing label.
    /// </summary>
    void Progress(int value)
    {
        progressPanel!.Visibility=Visibility.Visible;
        progress!.Value=value; percent!.Text=value+"%";
        phase!.Text=value==100?L("READY TO PLAY","آمادهٔ بازی"):value>=95?L("FINISHING SETUP","تکمیل نصب"):value>=75?L("INSTALLING RIFT","نصب ریفت"):L("PREPARING FILES","آماده‌سازی فایل‌ها");
    }
    /// <summary>
    /// Both sides are normalised to end in one separator, so the prefix test matches whole folder
    /// names. C:\Program FilesX\ therefore does not match C:\Program Files\. Empty folder paths are
    /// skipped, because GetFolderPath returns an empty string when a special folder does not exist.
    /// </summary>
    internal static bool InsideProgramFiles(string path)
    {
        var full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        return new[]{Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86}.Select(Environment.GetFolderPath)
            .Where(root=>root.Length>0).Any(root=>full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Replaces the directory's ACL with a protected one. SetAccessRuleProtection(true,false) drops
    /// inherited entries rather than copying them. Administrators and SYSTEM get full control and
    /// Users get read and execute, all inherited by subfolders and files.
    /// </summary>
    internal static void Protect(string directory)
    {
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(true, false);
        foreach (var (sid, rights) in new[] {
            (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
            (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
            (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute) })
            acl.AddAccessRule(new(new SecurityIdentifier(sid, null), rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(acl);
    }
    /// <summary>
    /// Returns the registered folder only while it still holds a manifest and differs from target
    /// after full-path normalisation, trailing-separator trimming and a case-insensitive
    /// comparison. Null means the target may be used.
    /// </summary>
    internal static string? OtherInstallation(string? registered,string target)
    {
        if(string.IsNullOrWhiteSpace(registered)||!File.Exists(InstallCore.ExistingManifest(registered)))return null;
        var existing=Path.GetFullPath(registered).TrimEnd(Path.DirectorySeparatorChar);
        return existing.Equals(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)?null:existing;
    }
    async Task Install()
    {
        if(busy)return;
        // Normalised the same way OtherInstallation normalises, so a typed trailing slash or
        // relative segment does not look like a different folder.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder!.Text.Trim()));
        using (var key=Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelreVel"))
        {
            var existing=OtherInstallation(key?.GetValue("InstallLocation") as string,path);
            if(existing!=null)throw new IOException(L("Rift CS2 Beta is already installed in "+existing+". Choose that folder to upgrade, or uninstall it first from Installed apps.","ریفت CS2 بتا از قبل در "+existing+" نصب است. برای ارتقا همان پوشه را انتخاب کن یا ابتدا آن را از Installed apps حذف کن."));
        }
        // Runs before busy is set, so a failure here leaves every control enabled.
        CheckNotRunning(path);
        busy=true; install!.IsEnabled=false; folder.IsEnabled=false; desktop!.IsEnabled=false;
        try
        {
            bool shortcut=desktop.IsChecked==true;
            // Progress<T> created on the UI thread posts callbacks back to it. Values are capped
            // at 99 because the page only finishes through Complete. Reports arriving after
            // installedPath is set are dropped, since the progress controls have been replaced.
            IProgress<(int percent,string)> reporter=new Progress<(int percent,string)>(p=>{if(installedPath!=null)return;Progress(Math.Min(99,p.percent));status!.Text=L("Installing… ","در حال نصب… ")+p.percent+"%";});
            await Task.Run(()=>{
                // The payload is read from this executable's own file.
                using var stream = Payload.Open(Environment.ProcessPath ?? throw new IOException("Installer path unavailable."));
                // Protect is passed only for targets outside Program Files. CheckNotRunning is
                // handed over so InstallCore can check again during the install.
                InstallCore.Install(stream, path, (n, name) => reporter.Report((n, name)),
                    InsideProgramFiles(path) ? null : Protect, () => CheckNotRunning(path));
            });
            // Registration needs the installed files for the size estimate, so it runs only after
            // InstallCore.Install returns. Complete then switches to the completion page.
            Register(path,shortcut); Complete(path);
        }
        catch(Exception e) {progress!.IsIndeterminate=false;progress.Pause();phase!.Text=L("SETUP PAUSED","نصب متوقف شد");status!.Text=L("Could not finish: ","انجام نشد: ")+Message(e);install.IsEnabled=true;folder.IsEnabled=true;desktop.IsEnabled=true;}
        finally { busy=false; }
    }
    void CheckNotRunning(string path){if(RunningFrom(path))throw new IOException(L("Close this installed Rift CS2 Beta before upgrading.","پیش از ارتقا این نسخهٔ نصب‌شدهٔ ریفت CS2 بتا را ببند."));}
    /// <summary>
    /// Looks for processes under the listed names whose main module sits directly in path, compared
    /// case-insensitively. A copy running from a subfolder does not count. Processes that deny
    /// access or have already exited are skipped.
    /// </summary>
    internal static bool RunningFrom(string path)
    {
        if(!Directory.Exists(path))return false;
        foreach(var p in new[] {"Rift CS2 Optimizer","CalmeLio Gaming","TELVEVAN GAMING"}.SelectMany(Process.GetProcessesByName))using(p)
        {
            try{var file=p.MainModule?.FileName;if(file!=null&&Path.GetDirectoryName(file)?.Equals(path,StringComparison.OrdinalIgnoreCase)==true)return true;}
            catch(System.ComponentModel.Win32Exception){}
            catch(InvalidOperationException){}
        }
        return false;
    }
    /// <summary>
    /// Example: a picked folder without a manifest and with another name gets the default name
    /// appended, while a folder containing a manifest is returned as is with its trailing separator
    /// removed.
    /// </summary>
    internal static string ChosenFolder(string picked)
    {
        var selected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked));
        return !File.Exists(InstallCore.ExistingManifest(selected)) && !Path.GetFileName(selected).Equals("Rift CS2 Optimizer", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(selected, "Rift CS2 Optimizer") : selected;
    }
    string Message(Exception e) => persian && PersianMessages.TryGetValue(e.Message,out var translated) ? translated : e.Message;
    /// <summary>
    /// Writes the uninstall entry and the file association machine-wide under HKLM. It then
    /// replaces old shortcuts that point into this folder, creates a Start menu shortcut (and a
    /// desktop one when requested), and notifies the shell.
    /// </summary>
    public static void Register(string path,bool desktop)
    {
        string exe=Path.Combine(path,"Rift CS2 Optimizer.exe");
        using var key=Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelreVel");
        // UninstallString runs the installed exe with --uninstall. NoModify and NoRepair hide
        // those buttons in Installed apps.
        key.SetValue("DisplayName",Branding.Name(false));key.SetValue("DisplayVersion",Branding.Release);key.SetValue("Publisher","QuabeNor");key.SetValue("InstallLocation",path);key.SetValue("DisplayIcon",exe);key.SetValue("UninstallString","\""+exe+"\" --uninstall");
        key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
        using (var profile=Registry.LocalMachine.CreateSubKey(@"Software\Classes\BelreVel.PlayerProfile"))
        {
            profile.SetValue("","Rift player profile");
            using(var icon=profile.CreateSubKey("DefaultIcon")) icon.SetValue("","\""+exe+"\",0");
            // Opening an associated file runs the exe with --open-profile and the file path in
            // quotes.
            using(var cmd=profile.CreateSubKey(@"shell\open\command")) cmd.SetValue("","\""+exe+"\" --open-profile \"%1\"");
        }
        using(var link=Registry.LocalMachine.CreateSubKey(@"Software\Classes\.calmelio")) link.SetValue("","BelreVel.PlayerProfile");
        // Total bytes under path divided by 1024 give kilobytes, clamped to int range. For
        // example, 52,428,800 bytes gives 51200.
        key.SetValue("EstimatedSize",(int)Math.Min(int.MaxValue,new DirectoryInfo(path).EnumerateFiles("*",SearchOption.AllDirectories).Sum(f=>f.Length)/1024),RegistryValueKind.DWord);
        key.SetValue("InstallDate",DateTime.Now.ToString("yyyyMMdd",CultureInfo.InvariantCulture));
        // The WScript.Shell COM object reads and writes .lnk files through dynamic calls.
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        string[] legacyNames = { "Rift CS2 Beta", "Rift CS2 Optimizer", "CalmeLio Gaming" };
        foreach(var root in new[]{Environment.SpecialFolder.CommonPrograms,Environment.SpecialFolder.CommonDesktopDirectory})
            foreach(var name in legacyNames)
            {
                var oldLink=Path.Combine(Environment.GetFolderPath(root),name+".lnk");
                if(!File.Exists(oldLink)) continue;
                dynamic existing=shell.CreateShortcut(oldLink);
                string previousTarget=(string)existing.TargetPath;
                // Only shortcuts whose target is one of these exes inside this install folder are
                // deleted. If one was on the desktop, desktop is forced on so the user keeps a
                // desktop shortcut.
                if(new[]{"Rift CS2 Optimizer.exe","CalmeLio Gaming.exe"}.Any(exeName => string.Equals(previousTarget,Path.Combine(path,exeName),StringComparison.OrdinalIgnoreCase)))
                {if(root==Environment.SpecialFolder.CommonDesktopDirectory)desktop=true;File.Delete(oldLink);}
            }
        // The Start menu shortcut is always created. The desktop shortcut is created only when
        // requested or when an old one was found.
        foreach(var root in desktop?new[]{Environment.SpecialFolder.CommonPrograms,Environment.SpecialFolder.CommonDesktopDirectory}:new[]{Environment.SpecialFolder.CommonPrograms})
        {
            var link=Path.Combine(Environment.GetFolderPath(root),Branding.Name(false)+".lnk");
            dynamic s=shell.CreateShortcut(link);
            s.TargetPath=exe;s.WorkingDirectory=path;s.IconLocation=exe;s.Save();
        }
        SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
    }
    /// <summary>
    /// Resets launchOnFinish to true on every completion, so each finished install starts with
    /// Launch checked.
    /// </summary>
    void Complete(string path)
    {
        installedPath=path;
        launchOnFinish=true;
        Render(path);
    }
    /// <summary>
    /// Builds the completion page: check mark, installed path, Launch checkbox and a default Finish
    /// button. status is recreated last so launch errors appear below the button.
    /// </summary>
    void RenderCompletion()
    {
        var mark=new Border{CornerRadius=new CornerRadius(18),Width=72,Height=72,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,12,0,24)};
        mark.SetResourceReference(Border.BackgroundProperty,"ActionBrush");
        var check=new TextBlock{Text="✓",FontSize=38,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        check.SetResourceReference(TextBlock.ForegroundProperty,"ActionText");
        mark.Child=check;
        body.Children.Add(mark);
        Text("Ready to play","آمادهٔ بازی",26).FontWeight=FontWeights.Bold;
        Text(Branding.Name(false)+" is installed.",Branding.Name(true)+" نصب شد.",16);
        var installLocation=Text(installedPath!,installedPath!,12);installLocation.FlowDirection=FlowDirection.LeftToRight;installLocation.SetResourceReference(TextBlock.ForegroundProperty,"MutedBrush");
        launch=new CheckBox{Content=L("Launch ","اجرای ")+Branding.Name(persian),IsChecked=launchOnFinish,Margin=new Thickness(0,18,0,18)};
        body.Children.Add(launch);
        finish=Button("Finish & open","پایان و اجرا",FinishAndLaunch);
        finish.Style=(Style)Application.Current.FindResource("PrimaryButton");
        finish.HorizontalAlignment=HorizontalAlignment.Stretch;
        finish.IsDefault=true;
        // Both events keep launchOnFinish and the button caption in step with the checkbox.
        launch.Checked += (_,_)=>UpdateCompletion();
        launch.Unchecked += (_,_)=>UpdateCompletion();
        UpdateCompletion();
        status=Text("","",12);status.SetResourceReference(TextBlock.ForegroundProperty,"MutedBrush");
    }
    /// <summary>
    /// open and close are passed in so VerifyCompletion can stand in for them. The button is
    /// disabled during the attempt to block a second click. Any exception from open or close
    /// re-enables it, shows the message and returns false, leaving the window open.
    /// </summary>
    bool FinishSetup(Action<string> open,Action close)
    {
        if(busy)return false;
        finish!.IsEnabled=false;
        try
        {
            // The app is opened only when Launch is checked. The throw guards against finishing
            // before an install path exists.
            if(launch!.IsChecked==true)open(installedPath??throw new InvalidOperationException("Installation has not completed."));
            close();
            return true;
        }
        catch
        {
            status!.Text=L("Installed successfully, but the app could not open. Try again, or uncheck Launch and open it from Start.","نصب انجام شد، اما برنامه باز نشد. دوباره امتحان کن یا تیک اجرا را بردار و برنامه را از منوی Start باز کن.");
            finish.IsEnabled=true;
            return false;
        }
    }
    /// <summary>
    /// For each language it checks the default state and that an unchecked Launch survives a
    /// re-render. It then checks that finishing without launch closes once, that a failed launch
    /// keeps the page usable without closing, and that a launch receives the install path. It ends
    /// back on the English form.
    /// </summary>
    internal void VerifyCompletion()
    {
        foreach(var fa in new[]{false,true})
        {
            persian=fa;
            Complete(DefaultInstallFolder);
            int opened=0,closed=0;
            if(launch!.IsChecked!=true||finish!.Content?.ToString()!=L("Finish & open","پایان و اجرا"))throw new Exception("Completion defaults mismatch.");
            launch.IsChecked=false;
            Render(DefaultInstallFolder);
            if(launch.IsChecked!=false||finish.Content?.ToString()!=L("Finish","پایان"))throw new Exception("Completion choice not preserved.");
            if(!FinishSetup(_=>opened++,()=>closed++)||opened!=0||closed!=1)throw new Exception("Finish without launch failed.");
            Complete(DefaultInstallFolder);
            if(FinishSetup(_=>throw new InvalidOperationException("Fixture"),()=>closed++)||closed!=1||!finish.IsEnabled||status!.Text.Length==0)throw new Exception("Launch failure did not preserve completion.");
            if(!FinishSetup(path=>{if(path!=DefaultInstallFolder)throw new Exception("Wrong app path.");opened++;},()=>closed++)||opened!=1||closed!=2)throw new Exception("Finish and launch failed.");
        }
        installedPath=null;persian=false;Render(DefaultInstallFolder);
    }
    /// <summary>
    /// The real finish path launches through DesktopLauncher and closes this window.
    /// </summary>
    void FinishAndLaunch()
        => FinishSetup(DesktopLauncher.Launch, Close);
    /// <summary>
    /// Sets the caption to "Finish &amp; open" when Launch is checked and to "Finish" otherwise.
    /// </summary>
    void UpdateCompletion(){launchOnFinish=launch!.IsChecked==true;finish!.Content=launchOnFinish?L("Finish & open","پایان و اجرا"):L("Finish","پایان");}
}
