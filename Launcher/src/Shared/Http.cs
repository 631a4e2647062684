using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace GameLauncher
{
    internal static class Http
    {
        /// <summary>
        /// The url is used as given, so a proxied target keeps its own escaping.
        /// </summary>
        public static HttpWebRequest Req(string url, string method, int timeoutMs)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = timeoutMs;
            return r;
        }

        public static string Get(string url, int timeoutMs)
        {
            using (WebResponse res = Req(url, "GET", timeoutMs).GetResponse())
                return ReadText(res);
        }

        /// <summary>
        /// Posts the fields form-urlencoded and parses the JSON reply. An error status with a JSON
        /// body is still read; a reply that is not a JSON object throws.
        /// </summary>
        public static Dictionary<string, object> PostForm(string url, Dictionary<string, string> fields, int timeoutMs)
        {
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in fields)
            {
                if (body.Length > 0) body.Append('&');
                body.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            HttpWebRequest r = Req(url, "POST", timeoutMs);
            r.ContentType = "application/x-www-form-urlencoded";
            r.ContentLength = data.Length;
            using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);

            WebResponse res;
            WebException failed = null;
            try { res = r.GetResponse(); }
            catch (WebException we) { res = we.Response; failed = we; if (res == null) throw; }
            Dictionary<string, object> o = Json.Parse(ReadText(res));
            if (o != null) return o;
            if (failed != null) throw failed;
            throw new InvalidDataException("Máy chủ trả dữ liệu không đọc được.");
        }

        // Closing the reader closes the response stream; the response itself stays readable for Explain.
        private static string ReadText(WebResponse res)
        {
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        /// <summary>
        /// One short sentence for the user.
        /// </summary>
        public static string Explain(Exception ex)
        {
            WebException we = ex as WebException;
            if (we == null) return ex.Message;
            if (we.Status == WebExceptionStatus.Timeout) return "Máy chủ không phản hồi (hết thời gian chờ).";
            HttpWebResponse res = we.Response as HttpWebResponse;
            if (res != null) return "Máy chủ báo lỗi HTTP " + (int)res.StatusCode + ".";
            if (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure
                || we.Status == WebExceptionStatus.ConnectionClosed || we.Status == WebExceptionStatus.ReceiveFailure
                || we.Status == WebExceptionStatus.SendFailure)
                return "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại.";
            return ex.Message;
        }
    }
}
