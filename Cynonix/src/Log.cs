using System;
using System.IO;

namespace Cynonix
{
    // The add-in's log, in the user's application data folder. It is best-effort:
    // any failure to write is ignored.
    internal static class Log
    {
        public static void Write(string s)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CynonixEditor");
                Directory.CreateDirectory(dir);
                var f = Path.Combine(dir, "word.log");
                // Past 200000 bytes the file is deleted and started again, which keeps the log
                // near that size without keeping older lines.
                if (File.Exists(f) && new FileInfo(f).Length > 200000) File.Delete(f);
                // Local time is formatted with the invariant culture, so every line has the same
                // timestamp form whatever the user's locale.
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + s + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }

    // A .NET Image → an OLE IPicture. The conversion is a protected member of AxHost,
    // so this class exists only to reach it; it is never instantiated.
    internal class Pic : System.Windows.Forms.AxHost
    {
        /// <summary>
        /// The constructor is private, so the class can only be used through Of.
        /// </summary>
        private Pic() : base("") { }
        public static object Of(System.Drawing.Image i) { return System.Windows.Forms.AxHost.GetIPictureDispFromPicture(i); }
    }
}
