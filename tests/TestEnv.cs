using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GameLauncher;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Shared by both test projects: the server stand-in, a fresh brand per test, and reaching the
// forms' private parts the way a user's clicks and keys would.
internal static class TestEnv
{
    // The server stand-in as built (update/, content/, config.json, users.json).
    public static readonly string ServerRoot = Path.GetFullPath(Path.Combine(AppPaths.InstallDir, "../../../../out/server"));

    private static readonly Dictionary<int, Stubs.GameServer> servers = new Dictionary<int, Stubs.GameServer>();

    public static ServerProfile Server(int port)
    {
        string web = "http://127.0.0.1:" + port;
        lock (servers)
            if (!servers.ContainsKey(port))
            {
                servers[port] = new Stubs.GameServer(ServerRoot, web);
                servers[port].Start();
            }
        return new ServerProfile { Web = web };
    }

    // A brand of its own keeps each test's data folder, pipe and mutex apart.
    public static Brand NewBrand() { return new Brand { Id = "test-" + Guid.NewGuid().ToString("N").Substring(0, 10) }; }

    public static string Token(ServerProfile sp, string user, string pass)
    {
        return Json.Str(Http.PostForm(sp.Web + "/api/launcher/login", new Dictionary<string, string> { { "user", user }, { "pass", pass } }, 5000), "token");
    }

    public static void Pump(Func<bool> until, int ms = 20000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static T Get<T>(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        return (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(o is Type ? null : o);
    }

    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        return t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(o is Type ? null : o, args);
    }

    // Asks the game's proxy to quit (on whichever of its ports it took) until the game has exited:
    // a quit that comes before the game window exists is ignored.
    public static void QuitGame(string host, Process game)
    {
        Pump(() =>
        {
            for (int port = 47800; port < 47840 && !game.HasExited; port++)
                try { new WebClient().DownloadString("http://" + host + ":" + port + "/__bb/quit"); }
                catch (WebException) { }
            return game.HasExited;
        }, 30000);
    }

    public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }
}
