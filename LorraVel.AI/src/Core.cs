/*
 * Shared helpers: Res loads the embedded icon, and Json wraps JavaScriptSerializer so that JSON
 * becomes dictionaries and arrays, with typed lookups that fall back to null or a default instead
 * of throwing. Settings keeps values under a per-user registry key. It mirrors the licence key
 * into the operator's JSON config, replacing that file through a temporary copy while keeping its
 * other fields. OwnKey is stored encrypted with DPAPI for the current user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace LorraVel.AI
{
    /// <summary>Our icon at a given size.</summary>
    internal static class Res
    {
        public static Icon Icon(int size)
        {
            // The size is used for both width and height when choosing an image from the .ico, and
            // the stream is disposed once the Icon has been built.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lorravel.ico"))
                return new Icon(s, size, size);
        }
    }

    /// <summary>Dictionaries and arrays from JSON text.</summary>
    internal static class Json
    {
        static JavaScriptSerializer Serializer()
        {
            // A new serializer is made for each call, with the length limit raised to int.MaxValue
            // and the nesting limit to 400 instead of the defaults.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 400 };
        }
        public static string Ser(object o) { return Serializer().Serialize(o); }
        /// <summary>
        /// JSON objects come back as Dictionary&lt;string, object&gt; and arrays as object[], which
        /// is why List can cast them to IList.
        /// </summary>
        public static object Parse(string s) { return Serializer().DeserializeObject(s); }
        /// <summary>
        /// Null or empty text counts as "{}", and a top-level non-object such as "[1]" gives an
        /// empty dictionary; invalid JSON still throws.
        /// </summary>
        public static Dictionary<string, object> Obj(string s) { return Parse(string.IsNullOrEmpty(s) ? "{}" : s) as Dictionary<string, object> ?? new Dictionary<string, object>(); }

        /// <summary>
        /// A missing key or null value gives null, and numbers are formatted with the invariant
        /// culture, so 1.5 gives "1.5".
        /// </summary>
        public static string Str(IDictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
        public static bool Has(IDictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) && v != null; }
        /// <summary>
        /// Only a real boolean true counts; the string "true" gives false.
        /// </summary>
        public static bool Bool(IDictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
        /// <summary>
        /// Conversion errors give def; Convert.ToInt32 rounds halves to even, so 2.5 gives 2 and
        /// 3.5 gives 4.
        /// </summary>
        public static int Int(IDictionary<string, object> d, string k, int def)
        { object v; if (d != null && d.TryGetValue(k, out v) && v != null) try { return Convert.ToInt32(v); } catch { } return def; }
        public static double Num(IDictionary<string, object> d, string k, double def)
        { object v; if (d != null && d.TryGetValue(k, out v) && v != null) try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { } return def; }
        /// <summary>
        /// A missing key or a value that is not a list both give null.
        /// </summary>
        public static IList List(IDictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) ? v as IList : null; }
    }

    /// <summary>Values kept between sessions (per user, in the registry).</summary>
    internal static class Settings
    {
        const string Key = @"Software\LorraVel\AI";
        /// <summary>
        /// A missing key or a non-string value gives null.
        /// </summary>
        static string Get(string n) { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(n) as string; }
        static void Set(string n, string v)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                // An empty value deletes the entry, with no error if it is absent, so Get then
                // returns null.
                if (string.IsNullOrEmpty(v)) k.DeleteValue(n, false); else k.SetValue(n, v);
            }
        }

        public static string Licence
        {
            // Kept in the registry and mirrored into the operator's config.
            get
            {
                // The registry value wins and is copied into the config only when the config has
                // no key; otherwise the config's key is returned, for example "ABC" when the
                // registry is empty.
                string own = Get("LicenceKey");
                string held = OperatorKey();
                if (!string.IsNullOrEmpty(own))
                {
                    if (held.Length == 0) WriteOperatorKey(own);   // copy it to the operator's config
                    return own;
                }
                return held;
            }
            set
            {
                // The key is trimmed and upper-cased, so " ab-12 " becomes "AB-12"; an empty key
                // clears the registry but leaves the config as it is.
                string v = (value ?? "").Trim().ToUpperInvariant();
                Set("LicenceKey", v);
                if (v.Length > 0) WriteOperatorKey(v);
            }
        }
        internal static string OperatorConfig { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorraVel Operator", "config.json"); } }
        static string OperatorKey()
        {
            // A missing file, a read error or a parse error all give an empty string.
            try { if (File.Exists(OperatorConfig)) return (Json.Str(Json.Obj(File.ReadAllText(OperatorConfig)), "licence_key") ?? "").Trim(); } catch { }
            return "";
        }
        static void WriteOperatorKey(string key) { WriteOperatorKey(key, OperatorConfig); }
        // The file's other values are kept; it is written to a temporary file first and then swapped in.
        internal static void WriteOperatorKey(string key, string p)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                Dictionary<string, object> d = null;
                if (File.Exists(p))
                    try { d = Json.Obj(File.ReadAllText(p)); }
                    catch { d = null; /* never rewrite what we could not read */ }
                if (d == null && File.Exists(p)) return;
                if (d == null) d = new Dictionary<string, object>();
                // Skips the write when the key and proxy mode already match, so the file is not
                // rewritten for nothing.
                if (Json.Str(d, "licence_key") == key && Json.Str(d, "mode") == "proxy") return;
                d["licence_key"] = key;
                d["mode"] = "proxy";
                // A server_url already present is kept; the default is written only when it is
                // missing or empty.
                if (string.IsNullOrEmpty(Json.Str(d, "server_url"))) d["server_url"] = "https://www.lorravel.example";
                string tmp = p + ".tmp";
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(tmp, Json.Ser(d), new UTF8Encoding(false));
                // File.Replace keeps the previous config as .bak; the first write just moves the
                // temporary file into place.
                if (File.Exists(p)) File.Replace(tmp, p, p + ".bak"); else File.Move(tmp, p);
            }
            catch { }
        }

        // Your own API key, encrypted for the current user and kept apart from the licence key.
        public static string OwnKey
        {
            get
            {
                string v = Get("OwnKey");
                if (string.IsNullOrEmpty(v)) return "";
                // Decodes the Base64 text and then unprotects it with the current user's DPAPI
                // scope; data from another user or corrupt data gives an empty string.
                try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(v), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
                catch { return ""; }
            }
            set
            {
                value = (value ?? "").Trim();
                // An empty key is stored as "", which Set turns into a deletion.
                Set("OwnKey", value.Length == 0 ? "" : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)));
            }
        }
        /// <summary>
        /// Returns the built-in default when unset; assigning null or an empty string deletes the
        /// value and brings the default back.
        /// </summary>
        public static string Model { get { return Get("Model") ?? "claude-sonnet-5-5"; } set { Set("Model", value); } }
        /// <summary>
        /// True unless the stored value is exactly "0", so an unset value counts as true.
        /// </summary>
        public static bool Live  { get { return Get("Live") != "0"; } set { Set("Live", value ? "1" : "0"); } }
    }
}
