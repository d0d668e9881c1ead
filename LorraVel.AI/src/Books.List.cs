/*
 * Builds a summary of workbooks: each workbook open in App that is not held in opened, with its
 * sheet names and an active flag, plus, when a folder argument is given, up to 500 matching files.
 * List drives the flow and calls FileInfoOf per file. FileInfoOf calls QuickSheets, which reads
 * the workbook part and its relationships straight from the zip to name each sheet, adding its
 * dimension range when one is found. QuickSheets swallows any error and returns whatever it had
 * gathered by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace LorraVel.AI
{
    // Describes the open Excel workbooks and, optionally, the workbook files in a folder.
    // It stays cheap on purpose: per .xlsx it reads the zip's workbook metadata plus a
    // dimension probe rather than parsing cells.
    static partial class Books
    {
        public static object List(Dictionary<string, object> a)
        {
            var open = new List<object>();
            foreach (dynamic wb in App.Workbooks)
            {
                // Workbooks held in opened, compared by reference, are left out of the open list.
                if (opened.Values.Any(x => object.ReferenceEquals(x, wb))) continue;
                var sheets = new List<string>();
                foreach (dynamic ws in wb.Worksheets) sheets.Add((string)ws.Name);
                // active is true on reference equality or, failing that, when the Name matches the
                // active workbook's Name.
                open.Add(new Dictionary<string, object> {
                    { "name", (string)wb.Name },
                    { "path", (string)wb.FullName },
                    { "sheets", sheets },
                    { "active", object.ReferenceEquals(wb, App.ActiveWorkbook) || (string)wb.Name == (string)App.ActiveWorkbook.Name }
                });
            }

            var r = new Dictionary<string, object> { { "open_workbooks", open } };
            var folder = Json.Str(a, "folder");
            if (!string.IsNullOrEmpty(folder))
            {
                if (!Directory.Exists(folder)) throw new Exception("folder not found: " + folder);
                var so = Json.Bool(a, "subfolders") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // Each pattern is searched on its own, so a file matched by two patterns appears
                // twice until Distinct. Take(500) applies after sorting, so count reports at most
                // 500, not the folder total.
                var files = Patterns.SelectMany(p => Directory.GetFiles(folder, p, so))
                                    .Where(f => !Path.GetFileName(f).StartsWith("~$")) // Excel lock files
                                    .Distinct()
                                    .OrderBy(f => f).Take(500).ToList();
                r["folder"] = folder;
                r["files"] = files.Select(f => FileInfoOf(f)).ToList();
                r["count"] = files.Count;
            }
            return r;
        }

        public static Dictionary<string, object> FileInfoOf(string f)
        {
            var fi = new FileInfo(f);
            // kb uses integer division, so a 1,500-byte file reports 1.
            var d = new Dictionary<string, object> {
                { "name", fi.Name }, { "path", fi.FullName },
                { "kb", (int)(fi.Length/1024) }, { "modified", fi.LastWriteTime.ToString("yyyy-MM-dd") }
            };
            var sheets = QuickSheets(f);
            // The sheets key is omitted for non-zip extensions and for files whose zip could not
            // be read.
            if (sheets.Count > 0) d["sheets"] = sheets;
            return d;
        }

        // Reads xl/workbook.xml inside the zip to list sheet names without COM.
        public static List<string> QuickSheets(string path)
        {
            var list = new List<string>();
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".xlsx" && ext != ".xlsm") return list;
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process has it
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                    XNamespace rns = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                    // If this entry is missing, GetEntry gives null and Open throws, so the catch
                    // returns an empty list.
                    XDocument wb; using (var s = z.GetEntry("xl/workbook.xml").Open()) wb = XDocument.Load(s);
                    var rels = new Dictionary<string, string>();
                    var re = z.GetEntry("xl/_rels/workbook.xml.rels");
                    // Maps each relationship Id to its Target so a sheet's r:id can be turned into
                    // its part path.
                    if (re != null) using (var s = re.Open())
                        foreach (var el in XDocument.Load(s).Root.Elements())
                            rels[(string)el.Attribute("Id")] = (string)el.Attribute("Target");
                    foreach (var el in wb.Descendants(ns + "sheet"))
                    {
                        string name = (string)el.Attribute("name"), dim = "";
                        string target;
                        if (rels.TryGetValue((string)el.Attribute(rns + "id") ?? "", out target))
                        {
                            // Targets are relative to xl/ unless they start with a slash, e.g.
                            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml" and
                            // "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                            var te = z.GetEntry(target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target);
                            if (te != null) using (var s = new StreamReader(te.Open()))
                            {
                                // Only a single Read of up to 4096 chars is scanned, so a
                                // dimension element beyond what that Read returns is not found and
                                // the sheet gets no range.
                                var head = new char[4096];
                                int n = s.Read(head, 0, head.Length);
                                var m = System.Text.RegularExpressions.Regex.Match(new string(head, 0, n), "<dimension ref=\"([^\"]+)\"");
                                // A ref of "A1:D20" turns a sheet named Data into "Data (A1:D20)".
                                if (m.Success) dim = " (" + m.Groups[1].Value + ")";
                            }
                        }
                        list.Add(name + dim);
                    }
                }
            }
            catch { }
            return list;
        }
    }
}
