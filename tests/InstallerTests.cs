/*
 * Runs the installer's Setup against the current user's registry and the add-in folder under
 * ApplicationData. With Click-to-Run Office present, Install writes a web add-in manifest and a
 * protocol handler; without it, the COM add-in files are written and registered in the registry,
 * and those registrations are removed again. Private Setup members are reached by reflection
 * through Call, and uninstall entries leading to an empty exe let Setup.ResponsaExe find a
 * program. Tests remove the registry keys they create and wait for the folder to vanish after
 * Uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CynonixEditor");
    /// <summary>
    /// The machine-wide Click-to-Run configuration read to detect modern Office, and the per-user
    /// root where uninstall entries are listed.
    /// </summary>
    const string C2R = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    /// <summary>
    /// The add-in's Office registration and Word's list of disabled items, both under the current
    /// user.
    /// </summary>
    const string Addins = @"Software\Microsoft\Office\Word\Addins\Cynonix.WordAddin", Disabled = @"Software\Microsoft\Office\16.0\Word\Resiliency\DisabledItems";

    /// <summary>
    /// Finds a static method by name whatever its access and invokes it; a name with overloads
    /// would make GetMethod throw.
    /// </summary>
    static object Call(string name, params object[] a) { return typeof(Setup).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, a); }
    /// <summary>
    /// Null when the key is missing or the value is not a string.
    /// </summary>
    static string Value(string key, string name) { using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as string; }
    /// <summary>
    /// Creates an empty exe in a new temp folder and an uninstall entry named sub; a string value
    /// is stored as given, any other value stores the exe's folder. Returns the exe path.
    /// </summary>
    static string Responsa(string sub, string name, object value)
    {
        var exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "RESPONSA.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)); File.WriteAllText(exe, "");
        using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + sub)) { k.SetValue("DisplayName", sub); k.SetValue(name, value is string ? value : Path.GetDirectoryName(exe)); }
        return exe;
    }

    [Fact]
    public void ModernInstallThenUninstall()
    {
        // ProductReleaseIds lists products separated by commas; with this value Install takes the
        // modern path.
        using (var k = Registry.LocalMachine.CreateSubKey(C2R)) k.SetValue("ProductReleaseIds", "O365ProPlusRetail,ProofingTools");
        Responsa("Responsa 30", "InstallLocation", null);
        try
        {
            bool bar;
            // bar comes back true because the uninstall entry above leads to a program, and the
            // manifest's source URL then carries barilan=1.
            Assert.Equal("modern", Setup.Install(out bar));
            Assert.True(bar && Setup.Installed());
            // The WEF Developer key maps the manifest id to the manifest's path.
            var man = Value(@"Software\Microsoft\Office\16.0\WEF\Developer", "5c1f3e0a-7d2b-4e8a-9b61-2f4d8c0e7a93");
            Assert.Equal(Path.Combine(Dir, "manifest.xml"), man);
            Assert.Contains("<SourceLocation DefaultValue=\"https://cynonix.example/editor/taskpane.html?barilan=1\" />", File.ReadAllText(man));
            // The protocol handler runs the script with the opened URL as %1.
            Assert.Contains("cynonix-barilan.ps1\" \"%1\"", Value(@"Software\Classes\cynonix-barilan\shell\open\command", ""));
            foreach (var f in new[] { "icon.ico", "cynonix-check.ps1", "cynonix-barilan.ps1", "cynonix-setup.exe" }) Assert.True(File.Exists(Path.Combine(Dir, f)), f);
            Setup.Uninstall();
            Assert.False(Setup.Installed());
            Assert.Null(Value(@"Software\Microsoft\Office\16.0\WEF\Developer", "5c1f3e0a-7d2b-4e8a-9b61-2f4d8c0e7a93"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\cynonix-barilan"));
            Ui.Until(() => !Directory.Exists(Dir), 15);   // cmd.exe, a moment after
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(C2R, false); Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "Responsa 30", false); }
    }

    [Fact]
    public void OldWordStopsAtTheShortcutThenWritesAndRegistersTheAddin()
    {
        bool bar;
        // Install throws here without the Click-to-Run key.
        Assert.ThrowsAny<Exception>(() => Setup.Install(out bar));
        // word-1 is purged by PurgeOldWordDirs while wordx survives, along with the word folder
        // that WordAddin(true) writes.
        Directory.CreateDirectory(Path.Combine(Dir, "word-1"));
        Directory.CreateDirectory(Path.Combine(Dir, "wordx"));
        var dir = (string)Call("WordAddin", true);
        Call("PurgeOldWordDirs", dir);
        Assert.Equal(new[] { "word", "wordx" }, Directory.GetDirectories(Dir, "word*").Select(Path.GetFileName).OrderBy(n => n));
        foreach (var f in new[] { "CynonixWord.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "x64/WebView2Loader.dll", "x86/WebView2Loader.dll" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        // CodeBase holds the file URI of the written dll.
        Assert.Equal(new Uri(Path.Combine(dir, "CynonixWord.dll")).AbsoluteUri, Value(@"Software\Classes\CLSID\{2D7B5E3A-91C4-4F0B-8A6E-3C5D7F9A1B24}\InprocServer32", "CodeBase"));
        Setup.Uninstall();
        Ui.Until(() => !Directory.Exists(Dir), 15);
    }

    [Fact]
    public void RegisterAndUnregister()
    {
        var dll = typeof(Cynonix.WordAddin).Assembly.Location;
        Cynonix.Setup.Register(dll);
        // On 64-bit Windows the classes are written in both the native and the Wow6432Node view,
        // so 32- and 64-bit Word both find them.
        var roots = Environment.Is64BitOperatingSystem ? new[] { @"Software\Classes\", @"Software\Classes\Wow6432Node\" } : new[] { @"Software\Classes\" };
        foreach (var r in roots)
            foreach (var c in new[] { "{2D7B5E3A-91C4-4F0B-8A6E-3C5D7F9A1B24}|Cynonix.WordAddin", "{5E8A1C2B-7D4F-4B39-A6E1-0C9D2F3B4A57}|Cynonix.Pane" }.Select(x => x.Split('|')))
            {
                Assert.Equal(c[1], Value(r + @"CLSID\" + c[0] + @"\ProgId", ""));
                Assert.Equal(c[1], Value(r + @"CLSID\" + c[0] + @"\InprocServer32", "Class"));
                Assert.Equal(c[0], Value(@"Software\Classes\" + c[1] + @"\CLSID", ""));
            }
        // LoadBehavior 3 loads the add-in at startup; the DoNotDisableAddinList entry of 1 keeps
        // Word from disabling it.
        using (var k = Registry.CurrentUser.OpenSubKey(Addins)) Assert.Equal(3, k.GetValue("LoadBehavior"));
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Word\Resiliency\DoNotDisableAddinList")) Assert.Equal(1, k.GetValue("Cynonix.WordAddin"));
        Cynonix.Setup.Unregister();
        // Checks the add-in class in the first view and the pane class in the last, which covers
        // both views on 64-bit.
        foreach (var key in new[] { roots[0] + @"CLSID\{2D7B5E3A-91C4-4F0B-8A6E-3C5D7F9A1B24}", roots.Last() + @"CLSID\{5E8A1C2B-7D4F-4B39-A6E1-0C9D2F3B4A57}", @"Software\Classes\Cynonix.Pane", Addins })
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Word\Resiliency\DoNotDisableAddinList")) Assert.Null(k.GetValue("Cynonix.WordAddin"));
    }

    [Fact]
    public void RepairFindsTheAddinOffRefusesWhileWordRunsAndRegisterClearsIt()
    {
        // False with no key and at LoadBehavior 3, true at 2.
        Assert.False(Setup.WordAddinOff());
        using (var k = Registry.CurrentUser.CreateSubKey(Addins)) k.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        Assert.False(Setup.WordAddinOff());
        using (var k = Registry.CurrentUser.CreateSubKey(Addins)) k.SetValue("LoadBehavior", 2, RegistryValueKind.DWord);
        Assert.True(Setup.WordAddinOff());
        using (var k = Registry.CurrentUser.CreateSubKey(Addins)) k.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
        using (var k = Registry.CurrentUser.CreateSubKey(Disabled))
        {
            // A string value in DisabledItems naming the dll does not count; a binary value
            // holding the dll path in UTF-16 does.
            k.SetValue("text", @"C:\x\CynonixWord.dll");
            Assert.False(Setup.WordAddinOff());
            k.SetValue("bin", Encoding.Unicode.GetBytes(@"C:\Users\u\AppData\Roaming\CynonixEditor\word\CynonixWord.dll"), RegistryValueKind.Binary);
        }
        Assert.True(Setup.WordAddinOff());
        using (var k = Registry.CurrentUser.CreateSubKey(Uninstall + "CynonixEditor")) k.SetValue("DisplayName", "x");
        // started in the background of a shell, as a user starts Word: not a child of this process, whose
        // own children Mono names by their path
        Process.Start(new ProcessStartInfo("sh", "-c \"../../../../stubs/WINWORD/winword.sh '" + typeof(Cynonix.WordAddin).Assembly.Location + "' &\"") { UseShellExecute = false }).WaitForExit();
        try
        {
            // Waits until Setup sees the started Word process.
            Ui.Until(Setup.WordRunning);
            // With the add-in off, the form shows the repair title; pressing the repair button
            // while Word runs shows the Word-still-open message.
            var form = Ui.Run(() => { var f = new SetupForm(false, false); f.Show(); return f; });
            Func<string> texts = () => Ui.Run(() => string.Join("|", form.Controls.OfType<Label>().Select(l => l.Text)));
            Assert.Contains("תיקון המשיב לעורכים|Word כיבה את התוסף", texts());
            Ui.Run(() => form.Controls.OfType<Button>().First(b => b.Text == "תיקון").PerformClick());
            Assert.Contains("Word עדיין פתוח", texts());
            Ui.Run(() => form.Close());
        }
        finally { foreach (var p in Process.GetProcessesByName("WINWORD")) p.Kill(); Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "CynonixEditor", false); }
        // Register clears whatever made WordAddinOff true; Unregister then removes the
        // registration again.
        Cynonix.Setup.Register(typeof(Cynonix.WordAddin).Assembly.Location);
        Assert.False(Setup.WordAddinOff());
        Cynonix.Setup.Unregister();
    }

    [Fact]
    public void ResponsaFoundByItsIconOrByNameAndFolder()
    {
        // No uninstall entry leads to a program yet.
        Assert.Null(Setup.ResponsaExe());
        // An entry whose InstallLocation is the exe's folder, found by its name.
        var byName = Responsa("Responsa 31", "InstallLocation", null);
        Assert.Equal(byName, Setup.ResponsaExe());
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "Responsa 31");
        var exe = Path.Combine(Path.GetDirectoryName(byName), "RESPONSA.exe");
        // DisplayIcon holds a quoted path followed by the ",0" icon index; ResponsaExe takes the
        // path from it although the entry's name differs.
        Responsa("Bar-Ilan", "DisplayIcon", "\"" + exe + "\",0");
        Assert.Equal(exe, Setup.ResponsaExe());
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "Bar-Ilan");
    }

    [Fact]
    public void ManifestBarIlanRewrite()
    {
        // Manifest(false) has two source URLs ending in taskpane.html; Manifest(true) adds
        // ?barilan=1 to each and changes nothing else.
        var plain = (string)Call("Manifest", false);
        var bar = (string)Call("Manifest", true);
        Assert.Contains("<Id>5c1f3e0a-7d2b-4e8a-9b61-2f4d8c0e7a93</Id>", plain);
        // Splitting on the marker gives one piece more than the number of times it appears.
        Assert.Equal(2, plain.Split(new[] { "taskpane.html\"" }, StringSplitOptions.None).Length - 1);
        Assert.DoesNotContain("taskpane.html\"", bar);
        Assert.Equal(plain.Replace("taskpane.html\"", "taskpane.html?barilan=1\""), bar);
    }
}
