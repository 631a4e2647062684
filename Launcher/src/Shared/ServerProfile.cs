using System;
using System.Collections.Generic;
using System.IO;

namespace GameLauncher
{
    // server.json trong thu muc cai dat - trinh cap nhat khong bao gio thay tep nay.
    internal sealed class ServerProfile
    {
        /// <summary>
        /// The base address, with no trailing slash.
        /// </summary>
        public string Web = "";
        public string Label = "";

        public string HostPort
        {
            get
            {
                Uri u;
                return Uri.TryCreate(Web, UriKind.Absolute, out u) ? u.Host + ":" + u.Port : Web;
            }
        }

        public static ServerProfile Load(string dir)
        {
            Dictionary<string, object> o = Json.ReadFile(Path.Combine(dir, "server.json"));
            return new ServerProfile { Web = Json.Str(o, "web").TrimEnd('/'), Label = Json.Str(o, "label") };
        }
    }
}
