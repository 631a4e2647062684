using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using GameLauncher;
using Xunit;

public class GameTests
{
    // The server stand-in on the address that its content names, so the proxy's rewrite shows.
    private readonly ServerProfile server = TestEnv.Server(47700);
    private readonly Brand brand = TestEnv.NewBrand();

    private static Process Game(string args, string dataHome)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppPaths.InstallDir, "Game.exe") + "\" " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(psi);
    }

    private static string Fetch(string url, string method = "GET", string body = null)
    {
        using (WebClient w = new WebClient())
        {
            try { return body == null ? w.DownloadString(url) : w.UploadString(url, method, body); }
            catch (WebException we) { return we.Response == null ? we.Status.ToString() : ((int)((HttpWebResponse)we.Response).StatusCode).ToString(); }
        }
    }

    private void SaveState(string user, string token, bool autoReconnect)
    {
        File.WriteAllText(Path.Combine(AppPaths.ServerDir(brand, server), "launcher.json"), Json.Write(new Dictionary<string, object>
        {
            { "accounts", new object[] { new Dictionary<string, object> { { "user", user }, { "slot", 4 }, { "token", Crypto.Protect(token) } } } },
            { "last", user }, { "autoReconnect", autoReconnect },
            { "config", new Dictionary<string, object> { { "flash", new Dictionary<string, object> { { "ver", "41" } } } } },
        }));
    }

    [Fact]
    public void Game_exe_opens_its_proxy_for_the_account_and_quits_through_it()
    {
        string home = Path.Combine(Path.GetTempPath(), brand.Id);
        using (Process p = Game("--account t1 --slot 7 --web " + server.Web + "/", home))
        {
            TestEnv.QuitGame("127.0.0.8", p);
            Assert.Equal(0, p.ExitCode);
        }
        Assert.Matches("proxy http://127.0.0.8:478.. -> " + server.Web, File.ReadAllText(Path.Combine(home, "bbgame", "game-7.log")));
    }

    [Fact]
    public void Game_exe_without_an_account_or_session_exits_with_1()
    {
        using (Process p = Game("--web http://127.0.0.1:1", Path.Combine(Path.GetTempPath(), brand.Id)))
        {
            Assert.True(p.WaitForExit(20000));
            Assert.Equal(1, p.ExitCode);
        }
    }

    [Fact]
    public void Resume_takes_the_last_signed_in_account_when_the_server_accepts_its_token()
    {
        SaveState("demo", TestEnv.Token(server, "demo", "matkhau1"), true);
        GameArgs a = GameArgs.Parse(new string[0]);
        Assert.True((bool)TestEnv.Call(typeof(GameProgram), "ResumeLast", brand, server, a));
        Assert.Equal("demo", a.Account);
        Assert.Equal(4, a.Slot);
        Assert.Equal("41", a.Ver);
        Assert.Equal("resConfig.cub", a.ResConfig);

        SaveState("demo", "expired-token", true);
        Assert.False((bool)TestEnv.Call(typeof(GameProgram), "ResumeLast", brand, server, GameArgs.Parse(new string[0])));
    }

    [Fact]
    public void Proxy_forwards_rewrites_caches_and_answers_its_own_paths()
    {
        string cache = Path.Combine(Path.GetTempPath(), brand.Id, "cache");
        List<string> modes = new List<string>();
        bool quit = false;
        LocalProxy proxy = new LocalProxy("127.0.0.9", server.Web + "/", cache, m => { modes.Add(m); return "BB1\nOK\nx\nt"; }, () => quit = true);
        proxy.Start();
        string xml = Fetch(proxy.Origin + "/f7084949d9e7e2159da4e4a75cc14a37.xml?a=%41");
        Assert.Contains("base=\"" + proxy.Origin + "/\"", xml);
        // A proxy on another port gets the cached copy with its own address.
        LocalProxy other = new LocalProxy("127.0.0.9", server.Web + "/", cache, m => "", () => { });
        other.Start();
        Assert.Contains("base=\"" + other.Origin + "/\"", Fetch(other.Origin + "/f7084949d9e7e2159da4e4a75cc14a37.xml?a=%41"));
        other.Stop();
        Assert.Contains("\"ok\":true", Fetch(proxy.Origin + "/api/launcher/login", "POST", "user=demo&pass=matkhau1"));
        Assert.Equal("404", Fetch(proxy.Origin + "/missing.swf"));
        Assert.Equal("BB1\nOK\nx\nt", Fetch(proxy.Origin + "/__bb/ticket?mode=reconnect"));
        Assert.Equal(new[] { "reconnect" }, modes);
        Assert.Equal("404", Fetch(proxy.Origin + "/__bb/other"));
        Assert.Equal("OK", Fetch(proxy.Origin + "/__bb/quit"));
        TestEnv.Pump(() => quit);
        proxy.Stop();

        // With the server gone, the cached reply is still served and the rest fails with 502.
        LocalProxy offline = new LocalProxy("127.0.0.9", "http://127.0.0.1:1", cache, m => "", () => { });
        offline.Start();
        Assert.Equal(xml.Replace(proxy.Origin, server.Web), Fetch(offline.Origin + "/f7084949d9e7e2159da4e4a75cc14a37.xml?a=%41"));
        Assert.Equal("502", Fetch(offline.Origin + "/TankLoader.swf"));
        offline.Stop();
    }

    [Fact]
    public void Ticket_asks_the_server_limits_retries_and_keeps_a_reconnect_ticket_for_the_restarted_player()
    {
        GameArgs a = GameArgs.Parse(new[] { "--account", "demo" });
        Func<string, string[]> ticket = mode => ((string)TestEnv.Call(typeof(GameProgram), "Ticket", brand, server, a, mode)).Split('\n');

        Assert.Equal(new[] { "BB1", "ERR", "demo", "Chưa đăng nhập. Đăng nhập ở launcher rồi bấm Đăng nhập." }, ticket("manual"));
        SaveState("demo", TestEnv.Token(server, "demo", "matkhau1"), true);
        Assert.Equal("OK", ticket("auto")[1]);
        Assert.Equal(new[] { "BB1", "QUIT", "demo", "-" }, ticket("reconnect"));
        string kept = TestEnv.Get<string>(typeof(GameProgram), "pendingTicket");
        Assert.Equal(new[] { "BB1", "OK", "demo", kept }, ticket("auto"));

        SaveState("demo", TestEnv.Token(server, "demo", "matkhau1"), false);
        Assert.Equal("QUIT", ticket("reconnect")[1]);
        Assert.Equal("ERR", ticket("auto")[1]);
        Assert.Equal("QUIT", ticket("manual")[1]);
    }

    [Fact]
    public void Title_bar_maximize_toggles_fullscreen()
    {
        GameArgs a = GameArgs.Parse(new[] { "--account", "demo" });
        GameForm f = new GameForm(brand, a, "http://127.0.0.9:1/TankLoader.swf");
        f.Show();
        // Closing, not only disposing, stops the window's timer.
        try
        {
            TitleBar bar = TestEnv.Get<TitleBar>(f, "bar");
            // Button 1 draws its icon in the text colour.
            bool drawn = false;
            using (Bitmap bmp = new Bitmap(bar.Width, bar.Height))
            {
                bar.DrawToBitmap(bmp, new Rectangle(0, 0, bar.Width, bar.Height));
                for (int x = bar.Width - 46 * 3; x < bar.Width - 46 * 2; x++)
                    for (int y = 0; y < bar.Height - 1; y++) drawn |= bmp.GetPixel(x, y).ToArgb() == Theme.Text.ToArgb();
            }
            Assert.True(drawn);
            // Button 1 of the four at the right end.
            Action click = () => TestEnv.Call(bar, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, bar.Width - 46 * 3 + 10, 10, 0));
            click();
            Assert.True(f.IsFullscreen);
            Assert.False(bar.Visible);
            click();
            Assert.False(f.IsFullscreen);
            Assert.True(bar.Visible);
        }
        finally { f.Close(); }
    }
}
