// Stand-in for the Flash player (data\player.exe), which can't be had here. It takes the loader
// URL as its one argument, GETs it, then GETs the same origin's /__bb/ticket?mode=auto, and shows
// what came back. It stays open until it is closed.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Stubs
{
    internal static class PlayerForm
    {
        [STAThread]
        private static void Main(string[] argv)
        {
            string url = argv.Length > 0 ? argv[0] : "";
            Form form = new Form { Text = "player", Width = 900, Height = 500 };
            TextBox box = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
            form.Controls.Add(box);
            Action<string> show = line => form.BeginInvoke((MethodInvoker)(() => box.AppendText(line + Environment.NewLine)));
            form.Shown += delegate
            {
                show("URL: " + url);
                new Thread(() =>
                {
                    show("GET loader: " + Fetch(url));
                    string origin = url.Length > 0 ? new Uri(url).GetLeftPart(UriPartial.Authority) : "";
                    show("GET ticket: " + Fetch(origin + "/__bb/ticket?mode=auto").Replace("\n", Environment.NewLine + "  "));
                }) { IsBackground = true }.Start();
            };
            Application.Run(form);
        }

        // "status, size" then the text of a text reply; the error when the request fails.
        private static string Fetch(string url)
        {
            try
            {
                HttpWebResponse r;
                try { r = (HttpWebResponse)WebRequest.Create(url).GetResponse(); }
                catch (WebException we) { r = we.Response as HttpWebResponse; if (r == null) throw; }
                using (r)
                using (MemoryStream m = new MemoryStream())
                {
                    r.GetResponseStream().CopyTo(m);
                    string head = (int)r.StatusCode + ", " + m.Length + " byte";
                    return r.ContentType.StartsWith("text/") ? head + "\n" + System.Text.Encoding.UTF8.GetString(m.ToArray()) : head;
                }
            }
            catch (Exception ex) { return "loi: " + ex.Message; }
        }
    }
}
