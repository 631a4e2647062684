/*
 * xUnit tests of the launcher's rules: saved state with per-account slot numbers, tolerant JSON
 * readers, and the user-facing text for HTTP failures. Each test instance gets a fresh brand and a
 * server profile from TestEnv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameLauncher;
using Xunit;

public class RulesTests
{
    private readonly ServerProfile server = TestEnv.Server(47701);
    private readonly Brand brand = TestEnv.NewBrand();

    [Fact]
    public void State_saves_loads_and_gives_each_account_the_lowest_free_slot()
    {
        string dir = AppPaths.ServerDir(brand, server);
        LauncherState st = new LauncherState(dir);
        st.Upsert("a", "t1");
        st.Upsert("b", "t2");
        st.Upsert("c", "t3");
        st.Accounts.Remove(st.Find("b"));
        // Removing "b" frees slot 2 while 1 and 3 stay taken, so "d" receives the lowest free
        // number, 2.
        Assert.Equal(2, st.Upsert("d", "t4").Slot);
        // "A" finds the existing "a" entry regardless of case, so it keeps slot 1 and only the
        // user text and token change.
        Assert.Equal(1, st.Upsert("A", "t5").Slot);
        st.AutoReconnect = false;
        st.Config = new Dictionary<string, object> { { "flash", new Dictionary<string, object> { { "ver", "40" } } } };
        st.Save();

        LauncherState back = new LauncherState(dir);
        back.Load();
        // a, c and d remain, and Last holds the most recent upsert, "A".
        Assert.Equal(3, back.Accounts.Count);
        Assert.Equal("A", back.Find("a").User);
        Assert.Equal("t5", back.Find("a").Token);
        Assert.Equal(3, back.Find("C").Slot);
        Assert.Equal("A", back.Last);
        Assert.False(back.AutoReconnect);
        // Flash reads from the nested "flash" object in Config and falls back to the given default
        // for a missing key.
        Assert.Equal("40", back.Flash("ver", "37"));
        Assert.Equal("x", back.Flash("fileList", "x"));

        // A token that cannot be read loads as signed out; an entry without a slot is dropped.
        File.WriteAllText(Path.Combine(dir, "launcher.json"), "{\"accounts\":[{\"user\":\"a\",\"slot\":1,\"token\":\"bm90\"},{\"user\":\"b\"}]}");
        back = new LauncherState(dir);
        back.Load();
        Assert.Single(back.Accounts);
        Assert.Equal("", back.Accounts[0].Token);
    }

    [Fact]
    public void Json_readers_take_a_null_object_and_missing_keys()
    {
        Assert.Equal("", Json.Str(null, "k"));
        Assert.Equal(7, Json.Num(null, "k", 7));
        Assert.True(Json.Bool(null, "k", true));
        Assert.Null(Json.Obj(null, "k"));
        Assert.Empty(Json.Arr(null, "k"));
        // Parse yields null both for a top-level array and for text that is not JSON.
        Assert.Null(Json.Parse("[1,2]"));
        Assert.Null(Json.Parse("not json"));
        Assert.Null(Json.ReadFile(Path.Combine(AppPaths.InstallDir, "missing.json")));
        // The round trip checks that a value beyond the int range comes back intact as a long.
        Dictionary<string, object> o = Json.Parse(Json.Write(new Dictionary<string, object> { { "n", 12345678901L }, { "a", new[] { 1 } } }));
        Assert.Equal(12345678901L, Json.Num(o, "n"));
        Assert.Single(Json.Arr(o, "a"));
    }

    [Fact]
    public void Http_failures_are_explained_for_the_user()
    {
        // Returns null when the post succeeds, otherwise the message Explain builds from the
        // exception.
        Func<string, string> post = url =>
        {
            try { Http.PostForm(url, new Dictionary<string, string>(), 5000); return null; }
            catch (Exception ex) { return Http.Explain(ex); }
        };
        Assert.Equal("Máy chủ báo lỗi HTTP 404.", post(server.Web + "/nothing-here"));
        Assert.Equal("Máy chủ trả dữ liệu không đọc được.", post(server.Web + "/f7084949d9e7e2159da4e4a75cc14a37.xml"));
        // Nothing listens on loopback port 1, so the connection fails and the network message is
        // expected.
        Assert.Equal("Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại.", post("http://127.0.0.1:1/api"));
    }
}
