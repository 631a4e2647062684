using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace GameLauncher
{
    // Ten mutex/pipe: moi brand + may chu mot launcher, moi tai khoan mot cua so game.
    internal static class Ipc
    {
        private static string Scope(Brand brand, ServerProfile server) { return brand.Id + "." + server.HostPort.Replace(':', '_'); }

        public static string LauncherMutex(Brand brand, ServerProfile server) { return Scope(brand, server) + ".launcher"; }

        public static string PipeName(Brand brand, ServerProfile server) { return Scope(brand, server) + ".pipe"; }

        public static string GameMutex(Brand brand, ServerProfile server, string account)
        {
            return Scope(brand, server) + ".game." + account.ToLowerInvariant();
        }

        /// <summary>
        /// Sends one line to the launcher's pipe and returns its one reply line; null when no
        /// launcher answers or anything fails.
        /// </summary>
        public static string Call(Brand brand, ServerProfile server, string line, int timeoutMs)
        {
            try
            {
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName(brand, server), PipeDirection.InOut))
                {
                    c.Connect(timeoutMs);
                    StreamWriter w = new StreamWriter(c, new UTF8Encoding(false)) { AutoFlush = true };
                    w.WriteLine(line);
                    return new StreamReader(c, new UTF8Encoding(false)).ReadLine();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
