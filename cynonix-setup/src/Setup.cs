/*
 * Installs and removes a per-user Word add-in. Install writes embedded resources into the roaming
 * AppData folder and keeps a copy of the running setup there. It then takes one of two paths. On
 * Click-to-Run Word with a matching release id it registers a WEF developer manifest. Otherwise it
 * creates PowerShell shortcuts and registers a COM add-in from DLLs written into a word
 * subdirectory. Each install also writes the per-user uninstall entry that points back at the kept
 * copy. Uninstall undoes the registrations step by step, ignoring failures, and deletes the folder
 * shortly after the process exits.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.Win32;

internal static class Setup {
  /// <summary>
  /// Base URL; Manifest downloads Site + "manifest.xml".
  /// </summary>
  const string Site = "https://cynonix.example/editor/";
  /// <summary>
  /// Used as the value name under WefKey, with the manifest path as its data; Uninstall deletes
  /// this value by name.
  /// </summary>
  const string AddinId = "5c1f3e0a-7d2b-4e8a-9b61-2f4d8c0e7a93";
  const string WefKey = @"Software\Microsoft\Office\16.0\WEF\Developer";
  const string ProtoKey = @"Software\Classes\cynonix-barilan";
  /// <summary>
  /// Installed only tests whether this key exists under HKCU.
  /// </summary>
  const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CynonixEditor";
  const string LinkName = "המשיב - בדיקת מקורות.lnk";
  const string Title = "המשיב לעורכים תורניים";
  /// <summary>
  /// Every installed file lives under this folder, and Uninstall removes the whole tree.
  /// </summary>
  static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CynonixEditor");
  // The Word-version add-in (runtime + C# core), written into the word sub-directory
  static readonly string[] WordFiles = new[] {
    "CynonixWord.dll", "Microsoft.Web.WebView2.Core.dll",
    "Microsoft.Web.WebView2.WinForms.dll",
    "x64/WebView2Loader.dll", "x86/WebView2Loader.dll"
  };

  [STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles();
    // Only the first argument counts; leading slashes and dashes are stripped and case is folded,
    // so "/Uninstall", "-repair" and "uninstall" all match, and anything else or no argument means
    // install.
    string arg = args.Length > 0 ? args[0].TrimStart('/', '-').ToLowerInvariant() : "";
    Application.Run(new SetupForm(arg == "uninstall", arg == "repair"));
  }

  // Word 2016+ with Click-to-Run: works with the WEF developer add-in (shared ribbon)
  public static bool ModernWord() {
    // Both registry views are tried, and the first view whose ProductReleaseIds matches returns
    // true.
    foreach (RegistryView v in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
      try {
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
        using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration")) {
          if (k == null) continue;
          string rel = (k.GetValue("ProductReleaseIds") ?? "").ToString();
          // Any id containing one of these tokens counts as modern: "O365ProPlusRetail" matches,
          // "ProPlus2019Volume" does not.
          if (Regex.IsMatch(rel, "O365|M365|2021|2024")) return true;
        }
      } catch { }
    }
    return false;
  }

  // The installed Responsa executable, or null when it is not found
  public static string ResponsaExe() {
    // Searches HKLM then HKCU, each in the 32- then 64-bit view, over every uninstall subkey; the
    // first hit wins.
    foreach (RegistryHive h in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
    foreach (RegistryView v in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
      try {
        using (RegistryKey b = RegistryKey.OpenBaseKey(h, v))
        using (RegistryKey root = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
          if (root == null) continue;
          foreach (string sub in root.GetSubKeyNames()) {
            using (RegistryKey k = root.OpenSubKey(sub)) {
              if (k == null) continue;
              // Strips a trailing icon index and then the quotes: "\"C:\\X\\RESPONSA.exe\",0"
              // becomes "C:\\X\\RESPONSA.exe".
              string ic = Regex.Replace((k.GetValue("DisplayIcon") ?? "").ToString(), ",\\d+$", "");
              ic = ic.Trim('"');
              if (ic.EndsWith("RESPONSA.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(ic)) return ic;
              string loc = (k.GetValue("InstallLocation") ?? "").ToString();
              string dn = (k.GetValue("DisplayName") ?? "").ToString();
              // Fallback when DisplayIcon doesn't match: DisplayName has the prefix and
              // InstallLocation holds the executable.
              if (dn.StartsWith("Responsa", StringComparison.OrdinalIgnoreCase) && loc.Length > 0 && File.Exists(Path.Combine(loc, "RESPONSA.exe")))
                return Path.Combine(loc, "RESPONSA.exe");
            }
          }
        }
      } catch { }
    }
    return null;
  }

  public static bool Installed() {
    // Only the key's presence is checked, not its values.
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey)) return k != null;
  }

  // While Word is open it holds CynonixWord.dll and the runtime
  public static bool WordRunning() {
    // Any running WINWORD process counts, regardless of which documents it has open.
    return Process.GetProcessesByName("WINWORD").Length > 0;
  }

  // Word marks a command-bar add-in disabled after a crash: do we find that registry state?
  public static bool WordAddinOff() {
    try {
      // With no add-in key this returns false at once, so DisabledItems is only searched when the
      // key exists.
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\Cynonix.WordAddin")) {
        if (k == null) return false;
        object b = k.GetValue("LoadBehavior");
        // Any integer LoadBehavior other than 3 counts as off; a missing or non-integer value does
        // not.
        if (b is int && (int)b != 3) return true;
      }
      foreach (string v in new[] { "16.0", "15.0", "14.0", "12.0" }) {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + v + @"\Word\Resiliency\DisabledItems")) {
          if (k == null) continue;
          foreach (string n in k.GetValueNames()) {
            // DisabledItems values are binary; each is decoded as UTF-16 and searched
            // case-insensitively for the DLL name.
            byte[] b = k.GetValue(n) as byte[];
            if (b != null && Encoding.Unicode.GetString(b).ToLowerInvariant().Contains("cynonixword")) return true;
          }
        }
      }
    } catch { }
    return false;
  }

  /// <summary>
  /// The name must match an embedded resource exactly; otherwise s is null and CopyTo throws.
  /// </summary>
  static byte[] Resource(string name) {
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
    using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
  }

  // The fresh manifest from the server, or the embedded one when it cannot be fetched
  static string Manifest(bool barilan) {
    string m = null;
    try {
      // Sets TLS 1.2 for the whole process before the download.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      using (var wc = new WebClient()) { wc.Encoding = Encoding.UTF8; m = wc.DownloadString(Site + "manifest.xml"); }
      // A reply without "<OfficeApp", such as an error page, falls back to the embedded manifest.
      if (!m.Contains("<OfficeApp")) m = null;
    } catch { m = null; }
    if (m == null) m = Encoding.UTF8.GetString(Resource("manifest.xml"));
    if (barilan) {
      // The first rewrite adds the flag to the lang URL, with & escaped for XML. The second adds
      // "?barilan=1" only where a quote follows taskpane.html directly, so URLs that already carry
      // a query are untouched.
      m = m.Replace("taskpane.html?tool=lang", "taskpane.html?tool=lang&amp;barilan=1");
      m = Regex.Replace(m, "taskpane\\.html\"", "taskpane.html?barilan=1\"");
    }
    return m;
  }

  static void Shortcut(string path, string script) {
    // Late-bound COM through WScript.Shell, so no interop assembly is needed.
    Type t = Type.GetTypeFromProgID("WScript.Shell");
    object sh = Activator.CreateInstance(t);
    object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { path });
    Type lt = lnk.GetType();
    Action<string,object> set = (n, v) => lt.InvokeMember(n, BindingFlags.SetProperty, null, lnk, new object[] { v });
    set("TargetPath", Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"));
    set("Arguments", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"");
    set("WindowStyle", 7);
    set("IconLocation", Path.Combine(Dir, "icon.ico"));
    set("Description", "בדיקת המקורות של המשיב: הקובץ חוזר עם הערות");
    // Save writes the .lnk file at path, replacing any existing one.
    lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
  }

  /// <summary>
  /// Shortcut creation and Uninstall use the same two paths.
  /// </summary>
  static string[] Links() {
    return new[] {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), LinkName),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName)
    };
  }

  // Returns the installation mode
  public static string Install(out bool barilan) {
    Directory.CreateDirectory(Dir);
    File.WriteAllBytes(Path.Combine(Dir, "icon.ico"), Resource("icon.ico"));
    File.WriteAllBytes(Path.Combine(Dir, "cynonix-check.ps1"), Resource("cynonix-check.ps1"));
    string self = Application.ExecutablePath, keepCopy = Path.Combine(Dir, "cynonix-setup.exe");
    // The copy is skipped when already running from keepCopy, as on repair or uninstall from the
    // entry, because a running file cannot be overwritten.
    if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(keepCopy), StringComparison.OrdinalIgnoreCase))
      File.Copy(self, keepCopy, true);
    bool modern = ModernWord();
    // Detected regardless of mode, but kept only on the modern path; otherwise it is reset below.
    barilan = (ResponsaExe() != null);
    if (modern) {
      // The UI is the Word ribbon, through the WEF developer manifest
      string man = Path.Combine(Dir, "manifest.xml");
      // The manifest is written as UTF-8 without a byte-order mark.
      File.WriteAllText(man, Manifest(barilan), new UTF8Encoding(false));
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(WefKey)) k.SetValue(AddinId, man);
    } else {
      // Older Word: the Send-To and desktop shortcuts plus the COM add-in
      foreach (string p in Links()) Shortcut(p, Path.Combine(Dir, "cynonix-check.ps1"));
      // WordAddin returns the directory it used, and every other word or word-* directory is then
      // deleted.
      PurgeOldWordDirs(WordAddin(true));
      // The pane cache is cleared only while Word is closed.
      if (!WordRunning()) ClearPaneCache();
    }
    if (barilan && modern) {
      // Full flavor: the cynonix-barilan:// protocol opens Responsa on this computer
      string bps1 = Path.Combine(Dir, "cynonix-barilan.ps1");
      File.WriteAllBytes(bps1, Resource("cynonix-barilan.ps1"));
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ProtoKey)) {
        // The default value plus an empty "URL Protocol" value mark the key as a URL scheme; the
        // command receives the full URL as %1.
        k.SetValue("", "URL:Cynonix - Bar-Ilan");
        k.SetValue("URL Protocol", "");
      }
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ProtoKey + @"\shell\open\command"))
        k.SetValue("", "powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + bps1 + "\" \"%1\"");
    } else {
      barilan = false;
    }
    // Rewritten on every install and repair, overwriting the earlier values.
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
      k.SetValue("DisplayName", Title);
      k.SetValue("Publisher", "המשיב");
      k.SetValue("DisplayIcon", Path.Combine(Dir, "icon.ico"));
      // Both commands run the kept copy, which Main maps to the uninstall and repair modes.
      k.SetValue("UninstallString", "\"" + keepCopy + "\" /uninstall");
      k.SetValue("URLInfoAbout", "https://cynonix.example/editor");
      k.SetValue("ModifyPath", "\"" + keepCopy + "\" /repair");
      // NoModify 0 shows a Change button that runs ModifyPath; NoRepair 1 hides the separate
      // Repair entry.
      k.SetValue("NoModify", 0, RegistryValueKind.DWord);
      k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
    // SetupForm.Run compares this string with "modern".
    return modern ? "modern" : "old";
  }

  // Registers or unregisters the Word COM add-in through its own Setup type. When the files
  // in the word directory are locked, the install lands in a fresh directory instead.
  static string WordAddin(bool install) {
    string dll;
    if (install) {
      string dir = Path.Combine(Dir, "word");
      // IOException means a file in word is locked.
      try { WriteWordFiles(dir); }
      catch (IOException) {
        // Word is already serving the add-in from `dir`
        dir = Path.Combine(Dir, "word-" + DateTime.Now.Ticks);
        // A second failure propagates to Install's caller.
        WriteWordFiles(dir);
      }
      dll = Path.Combine(dir, "CynonixWord.dll");
    } else {
      // The search is recursive, and found[0] is whichever DLL the file system lists first.
      string[] found = Directory.Exists(Dir) ? Directory.GetFiles(Dir, "CynonixWord*.dll", SearchOption.AllDirectories) : new string[0];
      if (found.Length == 0) return null;
      // Any CynonixWord dll under the folder serves for Unregister, which takes no path.
      dll = found[0];
    }
    // The add-in's own Cynonix.Setup type does the COM registration; GetType throws if the type is
    // absent.
    Type t = Assembly.LoadFrom(dll).GetType("Cynonix.Setup", true);
    // Register receives the DLL path; Unregister takes no arguments.
    if (install) t.GetMethod("Register").Invoke(null, new object[] { dll });
    else t.GetMethod("Unregister").Invoke(null, null);
    // Install passes this directory to PurgeOldWordDirs as the one to keep; Uninstall ignores it.
    return Path.GetDirectoryName(dll);
  }

  static void PurgeOldWordDirs(string keep) {
    // The "word*" pattern also matches names like "wordx"; the check below narrows it to "word" or
    // "word-…".
    foreach (string d in Directory.GetDirectories(Dir, "word*")) {
      string n = Path.GetFileName(d);
      if (n == "word" || n.StartsWith("word-")) {
        // The kept directory is compared by full path, ignoring case; directories that fail to
        // delete are skipped.
        if (!string.Equals(Path.GetFullPath(d), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
          try { Directory.Delete(d, true); } catch { }
      }
    }
  }

  static void ClearPaneCache() {
    // The pane's WebView2 caches; cleared only while Word is closed
    string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynonixEditor", "WebView2", "EBWebView");
    if (!Directory.Exists(cache)) return;
    // Each subdirectory of EBWebView loses these four cache folders; a failed delete is ignored.
    foreach (string b in Directory.GetDirectories(cache)) {
      foreach (string sub in new[] { "Cache", "Code Cache", "GPUCache", "Service Worker" })
        try { if (Directory.Exists(Path.Combine(b, sub))) Directory.Delete(Path.Combine(b, sub), true); } catch { }
    }
  }

  // Writes the add-in's files into a directory
  static void WriteWordFiles(string dir) {
    foreach (string f in WordFiles) {
      // "x64/WebView2Loader.dll" becomes dir\x64\WebView2Loader.dll, while the resource name keeps
      // the slash.
      string dst = Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar));
      Directory.CreateDirectory(Path.GetDirectoryName(dst));
      // A locked target throws IOException here, which WordAddin catches on the first directory.
      File.WriteAllBytes(dst, Resource(f));
    }
  }

  public static void Uninstall() {
    // Each step has its own try, so one failure does not stop the steps after it.
    try { WordAddin(false); } catch { }
    try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(WefKey, true))
            if (k != null) k.DeleteValue(AddinId, false); } catch { }
    try { Registry.CurrentUser.DeleteSubKeyTree(ProtoKey, false); } catch { }
    try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
    // The same two shortcut paths that install created.
    foreach (string p in Links()) try { File.Delete(p); } catch { }
    // Delete the folder, with the kept copy of the setup, a moment after this process exits
    Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout 2 >nul & rmdir /s /q \"" + Dir + "\"") { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
  }
}
