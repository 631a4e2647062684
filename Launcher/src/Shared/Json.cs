using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace GameLauncher
{
    // JSON qua JavaScriptSerializer: doi tuong la Dictionary<string, object>, mang la object[].
    // Moi ham doc nhan doi tuong null, vi tra loi may chu va cau hinh co the khong co.
    internal static class Json
    {
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>
        /// Null when the text is not JSON or not a JSON object.
        /// </summary>
        public static Dictionary<string, object> Parse(string text)
        {
            try { return Serializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static Dictionary<string, object> ReadFile(string path)
        {
            try { return Parse(File.ReadAllText(path)); }
            catch (Exception) { return null; }
        }

        public static string Write(object o) { return Serializer().Serialize(o); }

        private static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> o, string key, string def = "")
        {
            // Strings, numbers and booleans read as text; an object, array or null gives def.
            object v = Get(o, key);
            return v is IConvertible ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        }

        public static long Num(Dictionary<string, object> o, string key, long def = 0)
        {
            object v = Get(o, key);
            try { return v == null ? def : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return def; }
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool def)
        {
            object v = Get(o, key);
            return v is bool ? (bool)v : def;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
        {
            return Get(o, key) as Dictionary<string, object>;
        }

        public static object[] Arr(Dictionary<string, object> o, string key)
        {
            return Get(o, key) as object[] ?? new object[0];
        }
    }
}
