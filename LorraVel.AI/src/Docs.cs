/*
 * Keeps a per-host list of reference files in the registry and turns each file into request
 * content blocks for the chat API. Load and Save store the list as one '|'-joined value named
 * after Connect.Host, and Supported and Workbook filter candidate paths by extension. Blocks picks
 * a route by extension: small PDFs are uploaded through Api.Call once per process and referenced
 * by file id, pictures are embedded as base64, and other files become text wrapped by TextBlock.
 * DocxText and XlsxText read the Open XML parts straight from the zip. Blocks calls PdfText, which
 * drives Word on an STA thread, for PDFs too big to upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace LorraVel.AI
{
    // The reference documents shown to the AI alongside every chat message. The same list
    // serves both hosts (Docs_excel / Docs_word in the registry). The user picks the PDFs
    // and pictures once; each goes into every request until removed.
    internal static class Docs
    {
        /// <summary>
        /// Supported compares against the lowercased extension, so every entry here must stay
        /// lowercase and keep its leading dot.
        /// </summary>
        public static readonly string[] Types = { ".pdf", ".docx", ".xlsx", ".xlsm", ".txt", ".csv", ".md", ".json", ".xml", ".htm", ".html", ".png", ".jpg", ".jpeg" };
        private const int MaxText = 60000;                     // ~15k tokens per text document
        private const int MaxPdfUpload = 2900000;              // raw pdf bytes (< ~4 MB base64)
        /// <summary>
        /// Compared with the raw file size, before base64 encoding makes the payload about a third
        /// larger.
        /// </summary>
        private const int MaxImage = 900000;
        public const int MaxFolder = 30;                      // all supported files of one folder
        public const int MaxWorkbooks = 300;                   // Excel files read in one pass

        // PDF uploads survive the per-message rebuild of the request, so each file goes
        // to the Files API only once per session and is then referenced by id.
        private static readonly Dictionary<string, string> uploaded = new Dictionary<string, string>();

        /// <summary>
        /// A missing key or value gives an empty list, and listed files that no longer exist are
        /// dropped silently.
        /// </summary>
        public static List<string> Load()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\LorraVel\AI"))
            {
                string v = k == null ? null : k.GetValue("Docs_" + Connect.Host) as string;
                // Splitting "" or "a||b" yields empty segments, which the length check removes.
                // Distinct keeps the first spelling of paths that differ only in case.
                return (v ?? "").Split('|')
                    .Where(p => p.Length > 0 && File.Exists(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// Writes the paths as given, without checks or de-duplication; Load filters them when they
        /// are read back.
        /// </summary>
        public static void Save(IEnumerable<string> paths)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\LorraVel\AI"))
                k.SetValue("Docs_" + Connect.Host, string.Join("|", paths));
        }

        /// <summary>
        /// Decides by extension only and does not check that the file exists; a path without an
        /// extension gives "" and is rejected.
        /// </summary>
        public static bool Supported(string p)
        {
            string ext = Path.GetExtension(p).ToLowerInvariant();
            // .xls / .xlsb are additionally accepted in Excel
            return Types.Contains(ext) || (Connect.Host == "excel" && (ext == ".xls" || ext == ".xlsb"));
        }

        /// <summary>
        /// Always false outside Excel. StartsWith(".xls") matches .xls, .xlsx, .xlsm and .xlsb.
        /// </summary>
        public static bool Workbook(string p)
        {
            string ext = Path.GetExtension(p).ToLowerInvariant();
            return Connect.Host == "excel" && (ext.StartsWith(".xls") || ext == ".csv");
        }

        // content blocks for one reference document: full text, a picture, or the PDF itself
        public static List<object> Blocks(string path, out string note)
        {
            // The result is empty, with note giving the reason, when the file is missing, a
            // picture is too large, or a large PDF yields no text. Otherwise it holds one block,
            // or two for a picture.
            var blocks = new List<object>();
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string name = Path.GetFileName(path);
            var fi = new FileInfo(path);
            if (!fi.Exists) { note = "not found"; return blocks; }

            if (ext == ".pdf")
            {
                // A PDF over the upload limit falls back to text that Word extracts, sent with a
                // remark that drawings and tables may be incomplete.
                if (fi.Length > MaxPdfUpload)
                {                                              // too big even for Files API
                    string t = PdfText(path);
                    if (t.Length == 0) { note = "PDF too large (over 2.9 MB) and no text found: split it into smaller PDFs"; return blocks; }
                    blocks.Add(TextBlock(name, t, "text of a large PDF; drawings and tables may be incomplete"));
                    note = "large PDF: text read";
                    return blocks;
                }
                // The key joins path, size and last-write ticks, so an edited file gets a new key
                // and is uploaded again. The old id stays in the dictionary.
                string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks, fileId;
                if (!uploaded.TryGetValue(key, out fileId))
                {
                    // The whole file goes in the request body as base64, and the id is read from
                    // the response's file_id field.
                    var r = Api.Call("upload/", "POST", new Dictionary<string, object> { { "name", name }, { "data", Convert.ToBase64String(File.ReadAllBytes(path)) } });
                    fileId = Json.Str(r, "file_id");
                    uploaded[key] = fileId;
                }
                // The block refers to the uploaded file by id rather than embedding its bytes, and
                // uses the file name as its title.
                blocks.Add(new Dictionary<string, object> {
                    { "type", "document" },
                    { "source", new Dictionary<string, object> { { "type", "file" }, { "file_id", fileId } } },
                    { "title", name }
                });
                note = "PDF sent";
                return blocks;
            }
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
            {
                if (fi.Length > MaxImage) { note = "picture too large (over 0.9 MB)"; return blocks; }
                blocks.Add(new Dictionary<string, object> {
                    { "type", "image" },
                    { "source", new Dictionary<string, object> { { "type", "base64" }, { "media_type", ext == ".png" ? "image/png" : "image/jpeg" }, { "data", Convert.ToBase64String(File.ReadAllBytes(path)) } } }
                });
                // The image block has no title of its own, so this text block tells the model
                // which reference file the picture is.
                blocks.Add(new Dictionary<string, object> { { "type", "text" }, { "text", "(the picture above is the reference document \"" + name + "\")" } });
                note = "picture sent";
                return blocks;
            }

            // .docx, .xlsx and .xlsm are parsed from their zip parts; any other extension that
            // reaches this point is read as plain text.
            string text = ext == ".docx" ? DocxText(path) : ext == ".xlsx" || ext == ".xlsm" ? XlsxText(path) : ReadShared(path);
            blocks.Add(TextBlock(name, text, null));
            // For example, 123,456 characters give "read (first 60k of 124k characters)", because
            // 123456/1000 = 123 plus 1. A 500-character file gives "read (1k characters)".
            note = "read (" + (text.Length > MaxText ? "first " + (MaxText / 1000) + "k of " : "") + ((text.Length / 1000) + 1) + "k characters)";
            return blocks;
        }

        /// <summary>
        /// Text longer than MaxText is cut and a marker appended. The optional remark becomes a
        /// note attribute on the wrapping tag.
        /// </summary>
        private static Dictionary<string, object> TextBlock(string name, string text, string remark)
        {
            if (text.Length > MaxText)
                text = text.Substring(0, MaxText) + "\n…(cut: the rest of this document was not sent)";
            return new Dictionary<string, object> {
                { "type", "text" },
                { "text", "<reference_document name=\"" + name + "\"" + (remark != null ? " note=\"" + remark + "\"" : "") + ">\n" + text + "\n</reference_document>" }
            };
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another program has it open for writing.
        /// The reader detects the encoding from a byte-order mark.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, true))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// On success the ZipArchive owns the stream and closes it when disposed. If the
        /// constructor throws, the stream is closed here and the exception reaches the caller.
        /// </summary>
        private static ZipArchive OpenZip(string path)
        {
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try { return new ZipArchive(fs, ZipArchiveMode.Read); }
            catch { fs.Dispose(); throw; }
        }

        /// <summary>
        /// Only word/document.xml, the main body, is read, and an archive without that part gives
        /// "". Zip and XML errors propagate to the caller.
        /// </summary>
        public static string DocxText(string path)
        {
            using (ZipArchive z = OpenZip(path))
            {
                ZipArchiveEntry doc = z.GetEntry("word/document.xml");
                if (doc == null) return "";
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                XDocument xd;
                using (Stream s = doc.Open()) xd = XDocument.Load(s);
                var sb = new StringBuilder();
                // depth-first document order, so tables stay in place
                foreach (XElement p in xd.Descendants(w + "p"))
                {
                    // Descendants walks the whole paragraph: w:t contributes its text, w:tab a tab
                    // and w:br a newline, and every other element is ignored.
                    foreach (XElement n in p.Descendants())
                    {
                        if (n.Name == w + "t") sb.Append(n.Value);
                        else if (n.Name == w + "tab") sb.Append('\t');
                        else if (n.Name == w + "br") sb.Append('\n');
                    }
                    // A paragraph inside a table cell ends with a column separator instead of a
                    // newline, so each table row stays on one line; the row's last paragraph ends
                    // that line.
                    XElement tr = p.Ancestors(w + "tr").FirstOrDefault();
                    sb.Append(tr != null && tr.Descendants(w + "p").Last() != p ? " | " : "\n");
                }
                // Runs of separators from empty cells or cell ends collapse to one within a row,
                // e.g. "a |  | b" becomes "a | b".
                return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"([^\S\n]*\|[^\S\n]*){2,}", " | ").Trim();
            }
        }

        // every sheet, cell addresses kept; formulas shown beside their values
        public static string XlsxText(string path)
        {
            using (ZipArchive z = OpenZip(path))
            {
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XNamespace rns = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // Each shared string joins all of its t elements, which covers rich-text runs.
                // Without this part the list stays empty and "s" cells keep their raw index.
                List<string> strings = new List<string>();
                var sharedEntry = z.GetEntry("xl/sharedStrings.xml");
                if (sharedEntry != null)
                    using (Stream s = sharedEntry.Open())
                        strings = XDocument.Load(s).Root.Elements(ns + "si")
                            .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();

                // sheet name -> entry, through workbook rels
                var sheets = new List<KeyValuePair<string, string>>();
                // Sheet names and order come from workbook.xml, with each r:id resolved through
                // the workbook rels. If any step throws, for instance because a part is missing,
                // sheets keeps whatever was collected before the error.
                try
                {
                    XDocument wb, rels;
                    using (Stream s = z.GetEntry("xl/workbook.xml").Open()) wb = XDocument.Load(s);
                    using (Stream s = z.GetEntry("xl/_rels/workbook.xml.rels").Open()) rels = XDocument.Load(s);
                    var map = rels.Root.Elements().ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
                    foreach (XElement sh in wb.Descendants(ns + "sheet"))
                    {
                        string rid = (string)sh.Attribute(rns + "id") ?? "", target;
                        if (map.TryGetValue(rid, out target))
                        {
                            // For example, "worksheets/sheet1.xml" becomes
                            // "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet2.xml" becomes
                            // "xl/worksheets/sheet2.xml".
                            target = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                            sheets.Add(new KeyValuePair<string, string>((string)sh.Attribute("name"), target));
                        }
                    }
                }
                catch { }
                // In the fallback the sheets are named after their files (such as "sheet1") and
                // follow zip entry order. Backslash separators in entry names are also matched.
                if (sheets.Count == 0)
                    sheets = z.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith("xl/worksheets/sheet"))
                        .Select(e => new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(e.Name), e.FullName)).ToList();

                var sb = new StringBuilder();
                foreach (KeyValuePair<string, string> sh in sheets)
                {
                    // The backslash lookup finds entries stored with Windows separators.
                    ZipArchiveEntry ze = z.GetEntry(sh.Value) ?? z.GetEntry(sh.Value.Replace('/', '\\'));
                    if (ze == null) continue;
                    sb.Append("=== Sheet: ").Append(sh.Key).Append(" ===\n");
                    XDocument xd;
                    using (Stream s = ze.Open()) xd = XDocument.Load(s);
                    int rows = 0;
                    foreach (XElement row in xd.Descendants(ns + "row"))
                    {
                        var cells = new List<string>();
                        foreach (XElement c in row.Elements(ns + "c"))
                        {
                            // t = "s" means v holds a shared-string index and "inlineStr" means
                            // the text is inline. Other cells use v as written, such as numbers,
                            // booleans and cached formula results.
                            string t = (string)c.Attribute("t"), v = (string)c.Element(ns + "v") ?? "", f = (string)c.Element(ns + "f");
                            // A non-numeric or out-of-range index leaves the raw value in place.
                            if (t == "s") { int i; v = int.TryParse(v, out i) && i < strings.Count ? strings[i] : v; }
                            else if (t == "inlineStr") v = string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                            // Cells with neither a value nor a formula are skipped. A kept cell
                            // reads, for example, "B3=42 [=SUM(B1:B2)]".
                            if (v.Length > 0 || f != null)
                                cells.Add((string)c.Attribute("r") + "=" + v + (f != null ? " [=" + f + "]" : ""));
                        }
                        if (cells.Count == 0) continue;
                        sb.Append(string.Join("\t", cells)).Append('\n');
                        // The row limit counts only non-empty rows and restarts for each sheet.
                        // The length check covers the text of all sheets so far.
                        if (++rows >= 1500 || sb.Length > MaxText) { sb.Append("…(more rows not sent)\n"); break; }
                    }
                    // Once the total passes MaxText no further sheets are read; TextBlock later
                    // cuts the result to exactly MaxText.
                    if (sb.Length > MaxText) break;
                }
                return sb.ToString();
            }
        }

        // Word reads the PDF's text: its conversion warning is switched off through the
        // registry and restored afterwards. On timeout only Word processes started
        // meanwhile and without a window are ended.
        public static string PdfText(string path)
        {
            // The worker thread writes text through the closure and the caller reads it after
            // Join.
            string text = "";
            object oldWarn = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Word\Options"))
                {
                    // The old value is kept so it can be restored; null means it was absent, and
                    // it is then deleted afterwards.
                    oldWarn = k.GetValue("DisableConvertPdfWarning");
                    k.SetValue("DisableConvertPdfWarning", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
            // Word process ids that exist before the start are recorded so that the timeout
            // cleanup spares them.
            var guard = new HashSet<int>(System.Diagnostics.Process.GetProcessesByName("WINWORD").Select(p => p.Id));
            var th = new System.Threading.Thread(() =>                       // Word automation wants an STA thread
            {
                dynamic word = null, doc = null;
                try
                {
                    word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));
                    word.Visible = false; word.DisplayAlerts = 0;
                    // The arguments open the file without a conversion prompt, read-only, and
                    // without adding it to the recent files list.
                    doc = word.Documents.Open(path, false, true, false);
                    // Any failure leaves text empty, which Blocks reports as no text found.
                    text = (string)doc.Content.Text ?? "";
                }
                catch { }
                finally
                {
                    // 0 closes the document and quits Word without saving changes.
                    try { if (doc != null) doc.Close(0); } catch { }
                    try { if (word != null) word.Quit(0); } catch { }
                }
            });
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.IsBackground = true; th.Start();
            // Waits up to 90 seconds. The worker is a background thread, so one still running
            // after the timeout does not keep the process alive.
            if (!th.Join(90000))
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("WINWORD"))
                    if (!guard.Contains(p.Id) && string.IsNullOrEmpty(p.MainWindowTitle))
                        try { p.Kill(); } catch { }                  // processes with a window are never killed

            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Word\Options"))
                    if (oldWarn != null) k.SetValue("DisableConvertPdfWarning", oldWarn, RegistryValueKind.DWord);
                    else k.DeleteValue("DisableConvertPdfWarning", false);
            }
            catch { }
            // Word separates paragraphs with \r, so these become newlines before the outer
            // whitespace is trimmed.
            return text.Replace("\r", "\n").Trim();
        }
    }
}
