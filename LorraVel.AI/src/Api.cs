using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LorraVel.AI
{
    /// <summary>The LorraVel server: the balance, every AI step and PDF uploads go through Call.</summary>
    internal static class Api
    {
        /// <summary>
        /// The server's address is the "server_url" in the Operator's config.json, the file
        /// Settings writes the licence key into; without one it is the LorraVel server.
        /// </summary>
        static string Server
        {
            get
            {
                string url = null;
                try { if (File.Exists(Settings.OperatorConfig)) url = Json.Str(Json.Obj(File.ReadAllText(Settings.OperatorConfig)), "server_url"); } catch { }
                return (string.IsNullOrEmpty(url) ? "https://www.lorravel.example" : url).TrimEnd('/') + "/";
            }
        }

        /// <summary>
        /// Sends body as JSON (none for a GET) with the licence key, the user's own API key when
        /// one is set, and this computer's id; the reply comes back as a dictionary. A refused
        /// request throws with the server's "error" text.
        /// </summary>
        public static Dictionary<string, object> Call(string path, string method, object body)
        {
            var req = (HttpWebRequest)WebRequest.Create(Server + path);
            req.Method = method;
            req.Timeout = req.ReadWriteTimeout = 600000;
            req.Accept = "application/json";
            req.Headers["X-Licence-Key"] = Settings.Licence;
            string own = Settings.OwnKey;
            if (own.Length > 0) req.Headers["X-Own-Key"] = own;
            req.Headers["X-Machine-Id"] = MachineId();
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(Json.Ser(body));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                    return Json.Obj(Read(res));
            }
            catch (WebException e)
            {
                var res = e.Response as HttpWebResponse;
                if (res == null) throw new Exception("The LorraVel server could not be reached: " + e.Message);
                string text, status = (int)res.StatusCode + " " + res.StatusDescription;
                using (res) text = Read(res);
                string error = null;
                try { error = Json.Str(Json.Obj(text), "error"); } catch { }
                throw new Exception(error ?? "The LorraVel server answered " + status);
            }
        }

        static string Read(WebResponse res)
        {
            using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        /// <summary>A stable id of this computer and Windows user: the same on every call, never the names themselves.</summary>
        public static string MachineId()
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName));
                return BitConverter.ToString(h, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
