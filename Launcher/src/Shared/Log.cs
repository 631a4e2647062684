using System;
using System.IO;
using System.Text;

namespace GameLauncher
{
    // Nhat ky theo nguoi dung: <thu muc brand>\<ten>.log, moi dong mot moc thoi gian.
    internal static class Log
    {
        private static readonly object gate = new object();
        private static string file;

        public static void Init(Brand brand, string name)
        {
            try
            {
                string dir = AppPaths.BrandDir(brand);
                Directory.CreateDirectory(dir);
                lock (gate) file = Path.Combine(dir, name + ".log");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Safe from any thread; never throws.
        /// </summary>
        public static void W(string text)
        {
            try
            {
                lock (gate)
                    if (file != null)
                        File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
