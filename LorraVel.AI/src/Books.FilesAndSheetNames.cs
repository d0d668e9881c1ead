/*
 * Builds the inputs for combining workbooks. SafeSheetName turns any text into a sheet name that
 * is not yet used in the given workbook. FilesFrom builds the list of workbook paths from a
 * request's explicit files and an optional folder scan, with duplicates removed. Both reach the
 * workbook only through late-bound calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorraVel.AI {
    internal static partial class Books {
        static string SafeSheetName(string s, object wb) {
            // Excel refuses these characters in sheet names, and names that begin or end with an
            // apostrophe.
            s = Regex.Replace(s ?? "Sheet", @"[\[\]\:\*\?\/\\]", "_").Trim('\'', ' ');
            if (s.Length == 0) s = "Sheet";
            if (s.Length > 31) s = s.Substring(0, 31);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (dynamic ws in ((dynamic)wb).Worksheets) used.Add((string)ws.Name);
            var baseName = s;
            // Clashes are found ignoring case, so with "Data" taken the name becomes "Data (2)",
            // then "Data (3)". A 31-character base is cut to 27 characters so the suffix still
            // fits.
            for (int n = 2; used.Contains(s); n++) {
                var suf = " (" + n + ")";
                s = (baseName.Length + suf.Length > 31 ? baseName.Substring(0, 31 - suf.Length) : baseName) + suf;
            }
            return s;
        }

        /// <summary>
        /// Collect the candidate workbook file list from a request object: explicit "files" array and/or
        /// "folder" (+ optional "subfolders", fnmatch "pattern"), excluding the requester itself (so a
        /// workbook never scans itself) and Excel lock files.
        /// </summary>
        static List<string> FilesFrom(Dictionary<string, object> a, object target) {
            var paths = new List<string>();
            var fl = Json.List(a, "files");
            if (fl != null) foreach (var f in fl) if (f != null) paths.Add(Convert.ToString(f));

            var folder = Json.Str(a, "folder");
            if (!string.IsNullOrEmpty(folder)) {
                if (!Directory.Exists(folder)) throw new Exception("folder not found: " + folder);
                var so = Json.Bool(a, "subfolders") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                var pat = Json.Str(a, "pattern"); // fnmatch-style filter on the file names found by the default sheet globs
                IEnumerable<string> cand = Patterns.SelectMany(p => Directory.GetFiles(folder, p, so));
                if (!string.IsNullOrEmpty(pat)) {
                    // The pattern "*.xlsx" becomes "^.*\.xlsx$", which matches the whole file name
                    // ignoring case.
                    var rx = new Regex("^" + Regex.Escape(pat).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                    cand = cand.Where(f => rx.IsMatch(Path.GetFileName(f)));
                }
                paths.AddRange(cand.OrderBy(f => f));
            }

            // If FullName cannot be read, self stays empty.
            string self = ""; try { self = (string)((dynamic)target).FullName; } catch { }
            // Distinct keeps the first of any paths that differ only in case. Explicit files
            // therefore stay in their given order, ahead of the sorted folder matches.
            return paths.Where(f => !Path.GetFileName(f).StartsWith("~$") && !Same(f, self))
                       .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
