/*
 * Builds the input files the tests read: unique temp folders, and minimal .docx and .xlsx packages
 * written straight as zip archives of XML parts. No Office library is used to write them. The
 * assembly attribute turns off parallel test runs, which these tests rely on because they share
 * `Connect.Host`, `Settings`, and the per-user config and bridge folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Makes the files the tests read: plain Office Open XML packages and folders.</summary>
    static class Files
    {
        public static string Dir()
        {
            // Eight hex characters of a new GUID give each call its own folder, so tests do not
            // see each other's files.
            string d = Path.Combine(Path.GetTempPath(), "lorravel-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        static void Zip(string path, Dictionary<string, string> parts)
        {
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var p in parts)
                    using (var w = new StreamWriter(z.CreateEntry(p.Key).Open(), new UTF8Encoding(false))) w.Write(p.Value);
        }

        /// <summary>A .docx whose paragraphs are the lines given; a line with '|' is a table row, and consecutive rows make one table.</summary>
        public static string Docx(string path, params string[] lines)
        {
            const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            Func<string, string> para = t => "<w:p><w:r><w:t>" + t + "</w:t></w:r></w:p>";
            // Each line with '|' becomes a one-row table whose cells are split on '|'; the
            // `Replace` then merges neighbouring tables into one. For example, "Item|Rate",
            // "Sand|", "|12.5" become one three-row table, and "Sand|" gets an empty second cell.
            string body = string.Concat(lines.Select(l => l.Contains("|")
                ? "<w:tbl><w:tr>" + string.Concat(l.Split('|').Select(c => "<w:tc>" + para(c) + "</w:tc>")) + "</w:tr></w:tbl>"
                : para(l))).Replace("</w:tbl><w:tbl>", "");
            Zip(path, new Dictionary<string, string> {
                { "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>" },
                { "word/document.xml", "<w:document xmlns:w=\"" + w + "\"><w:body>" + body + "</w:body></w:document>" } });
            return path;
        }

        /// <summary>An .xlsx with one sheet per entry: its rows, each a list of cells (numbers or text).</summary>
        public static string Xlsx(string path, params (string name, object[][] rows)[] sheets)
        {
            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var parts = new Dictionary<string, string>();
            var types = new StringBuilder("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            var book = new StringBuilder("<workbook xmlns=\"" + ns + "\" xmlns:r=\"" + r + "\"><sheets>");
            var rels = new StringBuilder("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 0; i < sheets.Length; i++)
            {
                var rows = sheets[i].rows;
                // The widest row sets the column count, with at least one column and one row. So
                // two rows of two cells give "A1:B2", and a sheet with no rows gives "A1:A1".
                // Column letters are single characters from 'A'.
                int cols = rows.Length == 0 ? 1 : rows.Max(x => x.Length);
                string dim = "A1:" + (char)('A' + cols - 1) + Math.Max(1, rows.Length);
                var data = new StringBuilder();
                for (int y = 0; y < rows.Length; y++)
                {
                    data.Append("<row r=\"" + (y + 1) + "\">");
                    for (int x = 0; x < rows[y].Length; x++)
                    {
                        string a = (char)('A' + x) + (y + 1).ToString();
                        object v = rows[y][x];
                        // A null cell writes no `<c>` element, so the cell stays empty while the
                        // cells after it keep their column letters.
                        if (v == null) continue;
                        // Strings are stored as inline strings. Other values use the invariant
                        // culture, so 12.5 is always written with a dot.
                        data.Append(v is string ? "<c r=\"" + a + "\" t=\"inlineStr\"><is><t>" + v + "</t></is></c>" : "<c r=\"" + a + "\"><v>" + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) + "</v></c>");
                    }
                    data.Append("</row>");
                }
                // Sheet i+1 needs four matching entries: its part, its content-type override, its
                // `<sheet>` entry with `rId`, and the relationship that points that `rId` at the
                // part.
                parts["xl/worksheets/sheet" + (i + 1) + ".xml"] = "<worksheet xmlns=\"" + ns + "\"><dimension ref=\"" + dim + "\"/><sheetData>" + data + "</sheetData></worksheet>";
                types.Append("<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                book.Append("<sheet name=\"" + sheets[i].name + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>");
                rels.Append("<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>");
            }
            parts["[Content_Types].xml"] = types + "</Types>";
            // The package's root relationship points to the workbook part, which is where a reader
            // starts.
            parts["_rels/.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>";
            parts["xl/workbook.xml"] = book + "</sheets></workbook>";
            parts["xl/_rels/workbook.xml.rels"] = rels + "</Relationships>";
            Zip(path, parts);
            return path;
        }
    }
}
