/*
 * Reads brand.json from the given folder into a Brand, keeping each built-in default where a key
 * is absent; a missing or unparsable file gives all defaults, since the Json readers accept a null
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace GameLauncher
{
    // brand.json trong thu muc cai dat: ten hien thi, ma dinh danh, mau nhan, trang dang ky.
    internal sealed class Brand
    {
        /// <summary>
        /// Id names the per-user data folder and prefixes the pipe and mutex names.
        /// </summary>
        public string Id = "bbgame";
        public string Name = "BB Game";
        public Color Accent = Color.FromArgb(245, 166, 35);
        public string RegisterUrl = "";

        public static Brand Load(string dir)
        {
            Dictionary<string, object> o = Json.ReadFile(Path.Combine(dir, "brand.json"));
            Brand b = new Brand();
            b.Id = Json.Str(o, "id", b.Id);
            b.Name = Json.Str(o, "name", b.Name);
            b.RegisterUrl = Json.Str(o, "registerUrl");
            string accent = Json.Str(o, "accent");
            // An accent that ColorTranslator cannot read keeps the default colour.
            if (accent.Length > 0) try { b.Accent = ColorTranslator.FromHtml(accent); } catch (Exception) { }
            return b;
        }
    }
}
