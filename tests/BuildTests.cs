/*
 * Checks that the installer and add-in assemblies embed each resource they need as a non-empty
 * manifest stream; the installer's list of Word files is read from Setup's private static
 * WordFiles field by reflection.
 */
using System.IO;
using System.Reflection;
using Xunit;

public class BuildTests
{
    static void Holds(Assembly a, params string[] names)
    {
        foreach (var n in names)
            using (var s = a.GetManifestResourceStream(n)) Assert.True(s != null && s.Length > 0, n);
    }

    [Fact]
    public void InstallerHoldsEveryFileItWrites()
    {
        var files = (string[])typeof(Setup).GetField("WordFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Holds(typeof(Setup).Assembly, files);
        Holds(typeof(Setup).Assembly, "seal.png", "icon.ico", "manifest.xml", "cynonix-check.ps1", "cynonix-barilan.ps1");
    }

    [Fact]
    public void AddinHoldsSealAndShim() { Holds(typeof(Cynonix.WordAddin).Assembly, "seal.png", "shim.js"); }
}
