using System;
using System.IO;

namespace GameLauncher
{
    internal static class AppPaths
    {
        /// <summary>
        /// The running exe's folder: Launcher.exe, Game.exe, brand.json and server.json sit here.
        /// </summary>
        public static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory;

        public static string FlashExe { get { return Path.Combine(InstallDir, "data\\player.exe"); } }

        // Thu muc du lieu theo nguoi dung cua brand (nhat ky nam o day).
        internal static string BrandDir(Brand brand)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), brand.Id);
        }

        /// <summary>
        /// Per-user data of this brand and server, created on demand; launcher.json lives here.
        /// </summary>
        public static string ServerDir(Brand brand, ServerProfile server)
        {
            string dir = Path.Combine(BrandDir(brand), server.HostPort.Replace(':', '_'));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string CacheDir(Brand brand, ServerProfile server) { return Path.Combine(ServerDir(brand, server), "cache"); }

        // Du lieu rieng cua Flash Player: #SharedObjects va thu muc cai dat.
        public static string[] FlashDataDirs()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player");
            return new[] { Path.Combine(root, "#SharedObjects"), Path.Combine(root, "macromedia.com", "support", "flashplayer", "sys") };
        }

        /// <summary>
        /// Each slot gets a loopback address of its own, so each account's game has its own origin:
        /// slot 1 is 127.0.0.2.
        /// </summary>
        public static string SlotHost(int slot) { return "127.0.0." + (slot + 1); }
    }
}
