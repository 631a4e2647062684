/*
 * Drives a LauncherForm end to end against a local stub game server, the way a user would. Each
 * test gets a fresh brand and its own state folder, starts the form, and pumps the message loop
 * until the expected page panel becomes visible. Private fields and handlers are reached by name
 * through the TestEnv reflection helpers, so names such as "selected", "running" and "tray" must
 * match the form's fields. Tokens come from the stub's login endpoint and are checked again
 * through its check endpoint. Tests run one at a time because the assembly disables parallel
 * execution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using GameLauncher;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The stub is started on port 47701 the first time this port is asked for and reused after
    /// that, so every test here talks to one server while each test instance gets its own
    /// ServerProfile object.
    /// </summary>
    private readonly ServerProfile server = TestEnv.Server(47701);
    /// <summary>
    /// A new brand for every test instance, so saved state written by earlier tests is never seen
    /// here.
    /// </summary>
    private readonly Brand brand = TestEnv.NewBrand();

    /// <summary>
    /// Each call builds a new LauncherState on the same folder, so calling Load on it reads what
    /// the form wrote to disk, not the instance the form holds in memory.
    /// </summary>
    private LauncherState State() { return new LauncherState(AppPaths.ServerDir(brand, server)); }

    /// <summary>
    /// Shows the form, then pumps messages until the named page panel is visible; after the default
    /// 20 seconds Pump throws TimeoutException.
    /// </summary>
    private static LauncherForm Start(Brand b, ServerProfile sp, LauncherState st, string page)
    {
        LauncherForm f = new LauncherForm(b, sp, st);
        f.Show();
        TestEnv.Pump(() => Showing(f, page));
        return f;
    }

    /// <summary>
    /// page is the name of a Panel field on the form, and that panel's visibility is how the tests
    /// tell which page is current.
    /// </summary>
    private static bool Showing(LauncherForm f, string page) { return TestEnv.Get<Panel>(f, page).Visible; }

    /// <summary>
    /// Asks the stub server directly whether a token is still valid, without going through the
    /// launcher, and returns the parsed JSON reply.
    /// </summary>
    private Dictionary<string, object> Check(string token)
    {
        return Http.PostForm(server.Web + "/api/launcher/check", new Dictionary<string, string> { { "token", token } }, 5000);
    }

    /// <summary>
    /// Raises Return by invoking the protected OnKeyDown on the inner text box, which submits the
    /// sign-in page in these tests.
    /// </summary>
    private static void Enter(InputBox box)
    {
        TestEnv.Call(box.Box, "OnKeyDown", new KeyEventArgs(Keys.Return));
    }

    [Fact]
    public void Update_at_start_downloads_files_wipes_on_raised_epochs_and_opens_sign_in()
    {
        // With the player executable removed and a cache folder present, the update must download
        // files and wipe the cache; the saved epochs then read 1 and the data version reads 37.
        File.Delete(AppPaths.FlashExe);
        string cache = AppPaths.CacheDir(brand, server);
        Directory.CreateDirectory(cache);
        LauncherState st = State();
        using (LauncherForm f = Start(brand, server, st, "pLogin"))
        {
            Assert.True(File.Exists(AppPaths.FlashExe));
            Assert.False(Directory.Exists(cache));
            LauncherState saved = State();
            saved.Load();
            Assert.Equal(1, saved.CacheEpoch);
            Assert.Equal(1, saved.SettingsEpoch);
            Assert.Equal("37", saved.Flash("ver", "?"));

            // Same epochs on the next update: the cache stays.
            Directory.CreateDirectory(cache);
            // StartUpdate is private, so it is invoked by reflection; the epochs already match, so
            // the cache created just above must survive this run.
            TestEnv.Call(f, "StartUpdate");
            TestEnv.Pump(() => Showing(f, "pLogin"));
            Assert.True(Directory.Exists(cache));
        }
    }

    [Fact]
    public void Update_failure_shows_the_error_and_retry()
    {
        // Nothing listens on port 1 of loopback, so the update fails and the status page stays up
        // with its retry button.
        using (LauncherForm f = Start(brand, new ServerProfile { Web = "http://127.0.0.1:1" }, State(), "pStatus"))
        {
            TestEnv.Pump(() => TestEnv.Get<FlatButton>(f, "stRetry").Visible);
            Assert.Contains("Không kết nối được máy chủ", TestEnv.Get<TextLabel>(f, "stText").Text);
        }
    }

    [Fact]
    public void Updater_skips_server_json_and_rejects_a_corrupt_download()
    {
        // A second stub on port 47702 serves a server.json beside a new folder, to show that the
        // folder is copied while the installed server.json is left alone.
        string root = Path.Combine(Path.GetTempPath(), brand.Id);
        string dir = "upd-" + brand.Id;
        Directory.CreateDirectory(Path.Combine(root, "update", dir));
        File.WriteAllText(Path.Combine(root, "update", "server.json"), "{}");
        File.WriteAllText(Path.Combine(root, "update", dir, "a.txt"), "one");
        Stubs.GameServer own = new Stubs.GameServer(root, "http://127.0.0.1:47702");
        own.Start();
        try
        {
            // Read before Run, so the comparison below shows that server.json was skipped.
            string serverJson = File.ReadAllText(Path.Combine(AppPaths.InstallDir, "server.json"));
            Updater u = new Updater(new ServerProfile { Web = "http://127.0.0.1:47702" });
            string err;
            // Run returns non-null on success, and null with err set on failure.
            Assert.NotNull(u.Run(out err));
            Assert.Equal("one", File.ReadAllText(Path.Combine(AppPaths.InstallDir, dir, "a.txt")));
            Assert.Equal(serverJson, File.ReadAllText(Path.Combine(AppPaths.InstallDir, "server.json")));
            // A path from the root of the drive would leave the install folder.
            Assert.False((bool)TestEnv.Call(typeof(Updater), "SafeRel", "\\evil.txt"));

            // The file changes on the server after the manifest was read.
            File.WriteAllText(Path.Combine(root, "update", dir, "a.txt"), "two");
            // The file is changed again while files are being checked, so the downloaded bytes no
            // longer match the manifest; Run must fail with a corruption error and keep the
            // installed "one".
            u.Progress = (s, pct) => { if (s.StartsWith("Đang kiểm tra tệp")) File.WriteAllText(Path.Combine(root, "update", dir, "a.txt"), "three"); };
            Assert.Null(u.Run(out err));
            Assert.Contains("bị hỏng", err);
            Assert.Equal("one", File.ReadAllText(Path.Combine(AppPaths.InstallDir, dir, "a.txt")));
        }
        finally { own.Stop(); }
    }

    [Fact]
    public void Saved_session_is_checked_with_the_server()
    {
        LauncherState st = State();
        // A valid token skips sign-in and selects the account; in the second half an invalid token
        // must clear the saved token and prefill the user name on the sign-in page.
        st.Upsert("demo", TestEnv.Token(server, "demo", "matkhau1"));
        using (LauncherForm f = Start(brand, server, st, "pHome"))
            Assert.Equal("demo", TestEnv.Get<string>(f, "selected"));

        st.Upsert("demo", "expired-token");
        using (LauncherForm f = Start(brand, server, st, "pLogin"))
        {
            LauncherState saved = State();
            saved.Load();
            // A fresh Load shows that the cleared token was written to disk.
            Assert.Equal("", saved.Find("demo").Token);
            Assert.Equal("demo", TestEnv.Get<InputBox>(f, "lgUser").Text);
        }
    }

    [Fact]
    public void Sign_in_reports_errors_on_the_page_and_saves_the_account()
    {
        using (LauncherForm f = Start(brand, server, State(), "pLogin"))
        {
            InputBox user = TestEnv.Get<InputBox>(f, "lgUser"), pass = TestEnv.Get<InputBox>(f, "lgPass");
            TextLabel err = TestEnv.Get<TextLabel>(f, "lgErr");
            FlatButton go = TestEnv.Get<FlatButton>(f, "lgGo");
            // With both fields empty, the submit fails on the page with a message in lgErr.
            Enter(pass);
            Assert.Equal("Nhập tên tài khoản và mật khẩu.", err.Text);

            // Typed in upper case; the account saved below is "demo", so the stored name is lower
            // case.
            user.Text = "DEMO";
            pass.Text = "wrong";
            Enter(pass);
            // lgGo is disabled while a request is in flight, so waiting for it to become enabled
            // again waits for the reply.
            TestEnv.Pump(() => go.Enabled);
            Assert.Equal("Sai tên tài khoản hoặc mật khẩu.", err.Text);

            string web = server.Web;
            // server is the same object the form holds, so changing Web here sends the form's next
            // request to a dead port; it is restored before the real sign-in.
            server.Web = "http://127.0.0.1:1";
            TestEnv.Click(go);
            TestEnv.Pump(() => go.Enabled);
            Assert.Contains("Không kết nối được máy chủ", err.Text);
            server.Web = web;

            pass.Text = "matkhau1";
            // Return on the user box also submits.
            Enter(user);
            TestEnv.Pump(() => Showing(f, "pHome"));
        }
        LauncherState saved = State();
        saved.Load();
        Account a = saved.Find("demo");
        Assert.Equal("demo", a.User);
        // The only account gets slot 1, and it becomes the last-used account.
        Assert.Equal(1, a.Slot);
        Assert.Equal("demo", saved.Last);
        Assert.True(Json.Bool(Check(a.Token), "ok", false));
        // The token works on the server, yet it does not appear as plain text in launcher.json.
        Assert.DoesNotContain(a.Token, File.ReadAllText(Path.Combine(AppPaths.ServerDir(brand, server), "launcher.json")));
    }

    [Fact]
    public void Sign_in_page_offers_signed_out_accounts_create_link_and_back()
    {
        LauncherState st = State();
        // An empty token counts as signed out; only this account should be listed on the sign-in
        // page, and clicking it fills in the user name.
        st.Upsert("old", "");
        st.Upsert("demo", TestEnv.Token(server, "demo", "matkhau1"));
        using (LauncherForm f = Start(brand, server, st, "pHome"))
        {
            TestEnv.Click(TestEnv.Get<FlatButton>(f, "hmAdd"));
            FlowLayoutPanel saved = TestEnv.Get<FlowLayoutPanel>(f, "lgSaved");
            Assert.Single(saved.Controls);
            TestEnv.Click(saved.Controls[0]);
            Assert.Equal("old", TestEnv.Get<InputBox>(f, "lgUser").Text);

            TestEnv.Click(TestEnv.Get<TextLabel>(f, "lgSwitch"));
            Assert.True(Showing(f, "pLogin"));
            Assert.Equal("ĐĂNG NHẬP", TestEnv.Get<TextLabel>(f, "lgTitle").Text);

            TestEnv.Click(TestEnv.Get<FlatButton>(f, "lgBack"));
            Assert.True(Showing(f, "pHome"));
        }
    }

    [Fact]
    public void Home_picks_accounts_and_signs_out_here_and_on_the_server()
    {
        LauncherState st = State();
        // Two signed-in accounts give two chips, with Tester_2 first here.
        st.Upsert("Tester_2", TestEnv.Token(server, "tester_2", "matkhau2"));
        string token = TestEnv.Token(server, "demo", "matkhau1");
        st.Upsert("demo", token);
        using (LauncherForm f = Start(brand, server, st, "pHome"))
        {
            FlowLayoutPanel chips = TestEnv.Get<FlowLayoutPanel>(f, "hmAccounts");
            Assert.Equal(2, chips.Controls.Count);
            TestEnv.Click(chips.Controls[0]);
            Assert.Equal("Tester_2", TestEnv.Get<string>(f, "selected"));
            LauncherState saved = State();
            saved.Load();
            Assert.Equal("Tester_2", saved.Last);

            TestEnv.Click(chips.Controls[1]);
            // Chip 1 selects demo before sign-out; signing out clears the token in the form's own
            // state object and removes the chip.
            TestEnv.Click(TestEnv.Get<FlatButton>(f, "hmLogout"));
            Assert.Equal("", st.Find("demo").Token);
            Assert.Single(chips.Controls);
        }
        // The server may reject the token a little after the click, so the check is polled until
        // it answers session_expired.
        TestEnv.Pump(() => Json.Str(Check(token), "code") == "session_expired");
    }

    [Fact]
    public void Play_starts_the_game_for_the_account_and_comes_back_when_it_exits()
    {
        LauncherState st = State();
        st.Upsert("demo", TestEnv.Token(server, "demo", "matkhau1"));
        using (LauncherForm f = Start(brand, server, st, "pHome"))
        {
            // Without a player the game asks for no ticket, so it starts no launcher of its own.
            File.Delete(AppPaths.FlashExe);
            FlatButton play = TestEnv.Get<FlatButton>(f, "hmPlay");
            TestEnv.Click(play);
            Assert.Equal("ĐANG CHẠY", play.Text);
            Process started = TestEnv.Get<Dictionary<string, Process>>(f, "running")["demo"];
            // The command line carries the account, its slot and the data version set by the
            // update.
            Assert.Contains("--account \"demo\" --slot 1 --ver \"37\"", started.StartInfo.Arguments);
            // The launcher disposes its own handle once the game has exited.
            Process game = Process.GetProcessById(started.Id);

            // The game's own quit closes it; the launcher then offers Play again.
            TestEnv.QuitGame("127.0.0.2", game);
            // Waits up to 30 seconds for the button to change from its running label back to the
            // play label.
            TestEnv.Pump(() => play.Text == "CHƠI", 30000);
            Assert.Equal(0, game.ExitCode);
        }
    }

    [Fact]
    public void Pipe_answers_show_tickets_quit_and_errors()
    {
        LauncherState st = new LauncherState(AppPaths.ServerDir(brand, server));
        st.Upsert("gone", "expired-token");
        st.Upsert("demo", TestEnv.Token(server, "demo", "matkhau1"));
        using (LauncherForm f = Start(brand, server, st, "pHome"))
        {
            // Starts the listener on this brand's pipe, answering for form f.
            TestEnv.Call(typeof(Program), "StartPipe", brand, server, f);

            Assert.Equal("OK", Ipc.Call(brand, server, "SHOW", 5000));
            string ok = Ipc.Call(brand, server, "TICKET\tDEMO\ti1\tauto", 15000);
            Assert.StartsWith("OK\t", ok);
            // 35 characters are "OK", a tab and 32 characters of ticket; "DEMO" found the account
            // stored as "demo".
            Assert.Equal(35, ok.Length);
            Assert.Equal("ERR\tlệnh lạ", Ipc.Call(brand, server, "HELLO", 5000));

            // An expired token gives an error and clears the stored token; an unknown account
            // gives an error and moves the form to sign-in with that name filled in.
            Assert.StartsWith("ERR\tPhiên đăng nhập hết hạn", Ipc.Call(brand, server, "TICKET\tgone\ti1\tmanual", 15000));
            Assert.Equal("", st.Find("gone").Token);
            Assert.StartsWith("ERR\tChưa đăng nhập", Ipc.Call(brand, server, "TICKET\tnobody\ti1\tauto", 5000));
            TestEnv.Pump(() => Showing(f, "pLogin") && TestEnv.Get<InputBox>(f, "lgUser").Text == "nobody");

            st.AutoReconnect = false;
            // With AutoReconnect off, a reconnect request gets QUIT instead of a ticket.
            Assert.Equal("QUIT", Ipc.Call(brand, server, "TICKET\tdemo\ti1\treconnect", 5000));
        }
        // A brand with no listening pipe gets null once the 300 ms timeout passes.
        Assert.Null(Ipc.Call(TestEnv.NewBrand(), server, "SHOW", 300));
    }

    [Fact]
    public void Settings_save_auto_reconnect_clear_data_and_repair()
    {
        LauncherState st = State();
        st.Upsert("demo", TestEnv.Token(server, "demo", "matkhau1"));
        using (LauncherForm f = Start(brand, server, st, "pHome"))
        {
            string cache = AppPaths.CacheDir(brand, server);
            Directory.CreateDirectory(cache);
            string info = null;
            // The assertions right after the settings click rely on it returning only after the
            // dialog is done. This timer therefore works the dialog from inside its message loop:
            // it toggles the Tick control, presses clear data, reads the server info label and
            // then presses repair.
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                foreach (Form dlg in Application.OpenForms)
                {
                    // Skips the launcher itself; any other open form is taken to be the settings
                    // dialog.
                    if (dlg == f) continue;
                    t.Stop();
                    foreach (Control c in dlg.Controls)
                    {
                        if (c is Tick) TestEnv.Click(c);
                        if (c.Text == "Xoá dữ liệu game") TestEnv.Click(c);
                        if (c.Text.StartsWith("Máy chủ ")) info = c.Text;
                    }
                    // Repair is pressed in a second pass, after every other control has been
                    // handled.
                    foreach (Control c in dlg.Controls) if (c.Text == "Sửa chữa") TestEnv.Click(c);
                    return;
                }
            };
            t.Start();
            TestEnv.Click(TestEnv.Get<FlatButton>(f, "btnSettings"));
            // The info line holds host and port, data version 37 and both epochs.
            Assert.Equal("Máy chủ 127.0.0.1:47701 · dữ liệu v37 · epoch 1/1", info);
            Assert.False(Directory.Exists(cache));
            LauncherState saved = State();
            saved.Load();
            Assert.False(saved.AutoReconnect);
            // Repair runs the update again.
            Assert.True(Showing(f, "pStatus"));
            TestEnv.Pump(() => Showing(f, "pHome"));
        }
    }

    [Fact]
    public void Closing_while_a_game_runs_hides_to_the_tray()
    {
        using (LauncherForm f = Start(brand, new ServerProfile { Web = "http://127.0.0.1:1" }, State(), "pStatus"))
        using (Process p = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            // A live child process registered under "demo" in running makes Close hide the form to
            // the tray instead of disposing it.
            TestEnv.Get<Dictionary<string, Process>>(f, "running")["demo"] = p;
            f.Close();
            Assert.False(f.IsDisposed);
            Assert.False(f.Visible);
            Assert.True(TestEnv.Get<NotifyIcon>(f, "tray").Visible);
            f.ShowMe();
            Assert.True(f.Visible);
            // Killed here so the child does not outlive the test.
            p.Kill();
        }
    }

    [Fact]
    public void Window_close_button_closes_when_no_game_runs()
    {
        using (LauncherForm f = Start(brand, new ServerProfile { Web = "http://127.0.0.1:1" }, State(), "pStatus"))
        {
            foreach (Control c in f.Controls)
                if (c is WinButton && ((WinButton)c).Kind == 3) TestEnv.Click(c);
            Assert.True(f.IsDisposed);
        }
    }
}
