/*
 * Registers and unregisters the add-in's two COM classes and its Word add-in entry under the
 * current user's registry hive. Register writes each class through Class, then writes the Addins
 * key, then clears Office's records that could keep Word from loading the add-in. Unregister
 * deletes the same keys and removes the keep-enabled entry, and its deletions go on when keys are
 * already gone. Both work through one current-user handle from User.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Cynonix
{
    public static class Setup
    {
        private const string Clsid = "{2D7B5E3A-91C4-4F0B-8A6E-3C5D7F9A1B24}";
        private const string ProgId = "Cynonix.WordAddin";
        private const string PaneClsid = "{5E8A1C2B-7D4F-4B39-A6E1-0C9D2F3B4A57}";
        private const string PaneProgId = "Cynonix.Pane";
        private const string Addins = @"Software\Microsoft\Office\Word\Addins\Cynonix.WordAddin";
        private const string OfficeKey = @"Software\Microsoft\Office\";

        // The per-user places a COM class is registered: the native view and, on a
        // 64-bit system, the 32-bit view as well.
        private static IEnumerable<string> ClassRoots(string clsid)
        {
            yield return @"Software\Classes\CLSID\" + clsid;
            if (Environment.Is64BitOperatingSystem)
                yield return @"Software\Classes\Wow6432Node\CLSID\" + clsid;
        }

        private static RegistryKey User()
        {
            // The explicit 64-bit view means paths are used as written, so ClassRoots names the
            // 32-bit copy by its Wow6432Node path itself.
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        private static void Class(RegistryKey hk, string dll, string clsid, string progId, string cls)
        {
            // The full display name is read from the file on disk, so the Assembly value matches
            // the version being registered. This throws if dll is not an assembly, and the
            // exception reaches the caller of Register.
            var asm = AssemblyName.GetAssemblyName(dll).FullName;
            foreach (var root in ClassRoots(clsid))
                using (var k = hk.CreateSubKey(root))
                {
                    k.SetValue("", progId);
                    using (var srv = k.CreateSubKey("InprocServer32"))
                    {
                        // The in-process server is the .NET runtime loader, which uses the Class,
                        // Assembly, RuntimeVersion and CodeBase values below to find and load the
                        // managed type.
                        srv.SetValue("", "mscoree.dll");
                        srv.SetValue("ThreadingModel", "Both");
                        srv.SetValue("Class", cls);
                        srv.SetValue("Assembly", asm);
                        srv.SetValue("RuntimeVersion", "v4.0.30319");
                        srv.SetValue("CodeBase", new Uri(dll).AbsoluteUri);
                    }
                    using (var pid = k.CreateSubKey("ProgId")) pid.SetValue("", progId);
                    using (k.CreateSubKey(@"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}")) { }
                }
            // The ProgId key points back to the CLSID so a lookup by name finds the class. It is
            // written once, outside the loop, because it does not depend on the registry view.
            using (var k = hk.CreateSubKey(@"Software\Classes\" + progId))
            {
                k.SetValue("", progId);
                using (var c = k.CreateSubKey("CLSID")) c.SetValue("", clsid);
            }
        }

        // dll — the path of the add-in assembly to register.
        public static void Register(string dll)
        {
            var hk = User();
            // Both classes come from the same assembly, and each ProgId doubles as the managed
            // class name.
            Class(hk, dll, Clsid, ProgId, ProgId);
            Class(hk, dll, PaneClsid, PaneProgId, PaneProgId);
            using (var k = hk.CreateSubKey(Addins))
            {
                k.SetValue("FriendlyName", "המשיב — בדיקת מקורות");
                k.SetValue("Description", "בדיקת מקורות לעורך התורני — sources-editor.example/editor");
                // A LoadBehavior of 3 asks Word to load the add-in at startup.
                k.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
            // Installing is consent: clear any record that keeps Word from loading the add-in.
            Undisable(hk);
            Forget(hk);
            KeepEnabled(hk, true);
        }

        // Adds the add-in to, or removes it from, Word's Resiliency\DoNotDisableAddinList.
        private static void KeepEnabled(RegistryKey hk, bool on)
        {
            // Only the two newest Office versions get this entry, while Forget and Undisable also
            // cover 14.0 and 12.0. Each version has its own try, so a failure on one does not skip
            // the other.
            foreach (var ver in new[] { "16.0", "15.0" }) try
            {
                var k = OfficeKey + ver + @"\Word\Resiliency\DoNotDisableAddinList";
                if (on) using (var w = hk.CreateSubKey(k)) w.SetValue(ProgId, 1, RegistryValueKind.DWord);
                else using (var w = hk.OpenSubKey(k, true)) if (w != null) w.DeleteValue(ProgId, false);
            }
            catch { }
        }

        // Removes the values Office keeps about the add-in, named by its ProgId.
        private static void Forget(RegistryKey hk)
        {
            foreach (var ver in new[] { "16.0", "15.0", "14.0", "12.0" })
                foreach (var sub in new[] { @"Word\AddInLoadTimes", @"Word\AddinEventTimes\Connect",
                                            @"Word\AddinEventTimes\Shutdown",
                                            @"Word\NotifiedAddins",
                                            @"Common\CustomUIValidationCache" })
                    try
                    {
                        using (var k = hk.OpenSubKey(OfficeKey + ver + @"\" + sub, true))
                        {
                            // When this sub-key does not exist, continue moves on to the next
                            // sub-key for the same version.
                            if (k == null) continue;
                            foreach (var n in k.GetValueNames())
                                if (n.StartsWith(ProgId, StringComparison.OrdinalIgnoreCase)) k.DeleteValue(n, false);
                        }
                    }
                    catch { }
        }

        // Removes the entries in Word's Resiliency\DisabledItems that name the add-in.
        private static void Undisable(RegistryKey hk)
        {
            foreach (var ver in new[] { "16.0", "15.0", "14.0", "12.0" })
                try
                {
                    using (var k = hk.OpenSubKey(OfficeKey + ver + @"\Word\Resiliency\DisabledItems", true))
                    {
                        // A missing DisabledItems key for a version is simply skipped.
                        if (k == null) continue;
                        foreach (var n in k.GetValueNames())
                        {
                            var b = k.GetValue(n) as byte[];
                            // Only binary values are checked. They are read as UTF-16 and matched
                            // case-insensitively against the add-in's file name, as the installer's
                            // WordAddinOff finds them; other value kinds are skipped.
                            if (b != null && Encoding.Unicode.GetString(b).ToLowerInvariant().Contains("cynonixword"))
                                k.DeleteValue(n, false);
                        }
                    }
                }
                catch { }
        }

        public static void Unregister()
        {
            var hk = User();
            // Each pair is a CLSID and its ProgId, removed in the same places Class wrote them.
            foreach (var g in new[] { new[] { Clsid, ProgId }, new[] { PaneClsid, PaneProgId } })
            {
                foreach (var root in ClassRoots(g[0])) try { hk.DeleteSubKeyTree(root, false); } catch { }
                try { hk.DeleteSubKeyTree(@"Software\Classes\" + g[1], false); } catch { }
            }
            try { hk.DeleteSubKeyTree(Addins, false); } catch { }
            // Unlike Register, this path does not touch DisabledItems; it only drops the
            // keep-enabled entry and clears Office's per-add-in records.
            KeepEnabled(hk, false);
            Forget(hk);
        }
    }
}
