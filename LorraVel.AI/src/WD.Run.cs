/*
 * Carries out one named editing tool against a Word document through late-bound COM calls, reading
 * its arguments from the dictionary `a` and returning a result dictionary. The current document is
 * fetched once before the switch and used by every branch except `new_document`, which works on
 * the document it creates. Tools that take a paragraph index treat it as zero-based and add one
 * for Word's one-based collections. Insertion tools get a start range from `Point`; any marker it
 * hands back is deleted once the new content is in place. An unknown tool name or bad input ends
 * in an exception, while a failed search in `add_comment` comes back as an `error` entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace LorraVel.AI
{
    internal static partial class WD
    {
        public static object Run(string name, Dictionary<string, object> a)
        {
            var doc = Doc();
            switch (name)
            {
                case "new_document":
                    var created = App.Documents.Add();
                    // Activation errors are swallowed, so the tool still reports the new
                    // document's name when activation fails.
                    try { created.Activate(); created.ActiveWindow.Activate(); } catch { }
                    return new Dictionary<string, object>
                    {
                        { "document", (string)created.Name },
                        { "note", "new blank document opened: all further tools work on it" }
                    };
                case "get_document_overview": return Overview(doc);
                case "read_paragraphs":
                    {
                        // `start` is clamped to at least 0, and `count` to 1..200 with a default
                        // of 80. For example, start 5 and count 3 reads Word paragraphs 6 to 8 and
                        // reports them as indexes 5 to 7.
                        int first = Math.Max(0, Json.Int(a, "start", 0));
                        int count = Math.Min(Math.Max(1, Json.Int(a, "count", 80)), 200);
                        int total = (int)doc.Paragraphs.Count;
                        var list = new List<object>();
                        // The end is capped at `total`, so a window running past the last
                        // paragraph returns fewer entries, and a start past the end returns none.
                        for (int i = first; i < Math.Min(total, first + count); i++)
                        {
                            var pg = doc.Paragraphs[i + 1];
                            var m = new Dictionary<string, object> { { "index", i } };
                            m.Add("style", StyleName(pg));
                            m.Add("text", Text(pg.Range));
                            // The list and table flags are only added when true, and a COM error
                            // on either lookup just leaves the flag out.
                            try { if ((int)pg.Range.ListFormat.ListType != 0) m["list"] = true; } catch { }
                            try { if ((bool)pg.Range.Information(12)) m["in_table"] = true; } catch { }
                            list.Add(m);
                        }
                        return new Dictionary<string, object> { { "total", total }, { "paragraphs", list } };
                    }
                case "read_tables":
                    {
                        var tables = new List<object>();
                        int ti = 0;
                        foreach (dynamic t in doc.Tables)
                        {
                            // With no `index` argument every table is returned; otherwise only the
                            // table whose zero-based position matches.
                            if (!Json.Has(a, "index") || Json.Int(a, "index", 0) == ti)
                            {
                                var byRow = new Dictionary<int, List<object>>();
                                // Cells are walked and grouped by `RowIndex` instead of by row.
                                // Rows with merged or split cells can therefore produce row lists
                                // of different lengths.
                                foreach (dynamic cell in t.Range.Cells)
                                {
                                    int ri = (int)cell.RowIndex;
                                    if (!byRow.ContainsKey(ri)) byRow[ri] = new List<object>();
                                    byRow[ri].Add(Text(cell.Range));
                                }
                                tables.Add(new Dictionary<string, object>
                                {
                                    { "index", ti },
                                    { "values", byRow.OrderBy(x => x.Key).Select(x => (object)x.Value).ToList() }
                                });
                            }
                            ti++;
                        }
                        return new Dictionary<string, object> { { "tables", tables } };
                    }
                case "insert_paragraphs":
                    {
                        var paras = Json.List(a, "paragraphs") ?? new System.Collections.ArrayList();
                        dynamic marker;
                        var at = Point(doc, a, out marker);
                        int cur = (int)at.Start; int cnt = 0;
                        // Entries that are not dictionaries are skipped and not counted. A missing
                        // `text` inserts an empty paragraph.
                        foreach (var pp in paras)
                        {
                            var p = pp as Dictionary<string, object>;
                            if (p == null) continue;
                            // A paragraph mark goes in at `cur` first, and the style is then set
                            // at that spot. The next cursor is whatever `Type` returns plus one,
                            // so each paragraph lands after the one before it.
                            doc.Range(cur, cur).InsertBefore("\r");
                            SetStyle(doc.Range(cur, cur), Json.Str(p, "style"));
                            cur = Type(doc, cur, Json.Str(p, "text") ?? "") + 1; cnt++;
                        }
                        if (marker != null) marker.Delete();
                        return new Dictionary<string, object> { { "inserted", cnt } };
                    }
                case "insert_html":
                    {
                        dynamic marker;
                        var at = Point(doc, a, out marker);
                        var tmp = Path.Combine(Path.GetTempPath(), "lorravel-ai-" + Guid.NewGuid().ToString("N") + ".html");
                        // The fragment is wrapped in a minimal page with a UTF-8 meta tag, and the
                        // file is written with a byte order mark so that non-ASCII text is read as
                        // UTF-8.
                        File.WriteAllText(tmp, "<html><head><meta charset=\"utf-8\"></head><body>" + Json.Str(a, "html") + "</body></html>", new UTF8Encoding(true));
                        int cur = (int)at.Start;
                        int endBefore = (int)doc.Content.End;
                        try { at.InsertFile(tmp); }
                        finally { try { File.Delete(tmp); } catch { } }
                        if (marker != null) marker.Delete();
                        // The document's growth is measured after the marker is deleted and added
                        // to the start. For example, start 100 with the end moving from 500 to 560
                        // gives 160.
                        int s = cur + ((int)doc.Content.End - endBefore);
                        Show(doc, s);
                        return new Dictionary<string, object> { { "ok", true } };
                    }
                case "replace_paragraph":
                    var para = Para(doc, Json.Int(a, "index", -1));
                    // `MoveEnd` with a count of -1 pulls the range's end back before the text is
                    // cleared. Typing then starts at the saved `start`, and the style is applied
                    // there afterwards.
                    var range = para.Range; range.MoveEnd(1, -1);
                    int start = (int)range.Start;
                    range.Text = "";
                    Type(doc, start, Json.Str(a, "text") ?? "");
                    SetStyle(doc.Range(start, start), Json.Str(a, "style"));
                    return new Dictionary<string, object> { { "ok", true } };
                case "delete_paragraphs":
                    {
                        int st = Json.Int(a, "start", -1), count = Math.Max(1, Json.Int(a, "count", 1));
                        var firstPara = Para(doc, st);
                        int total = (int)doc.Paragraphs.Count;
                        // The last index is capped at the final paragraph. With 10 paragraphs,
                        // start 8 and count 5 gives `en` 9, deletes two paragraphs and reports 2.
                        int en = Math.Min(total - 1, st + count - 1);
                        int s2 = (int)firstPara.Range.Start;
                        // One range runs from the first paragraph's start to the end of paragraph
                        // `en` (Word index en+1), and it is deleted in a single call.
                        doc.Range(s2, (int)doc.Paragraphs[en + 1].Range.End).Delete();
                        return new Dictionary<string, object> { { "deleted", en - st + 1 } };
                    }
                case "find_replace":
                    {
                        string find = Json.Str(a, "find") ?? "", repl = Json.Str(a, "replace") ?? "";
                        // An empty search string is rejected before any Find settings are changed.
                        if (find.Length == 0) throw new Exception("find is empty");
                        int n = 0;
                        var r = doc.Content;
                        var fr = r.Find;
                        fr.ClearFormatting();
                        fr.Text = find;
                        fr.MatchCase = Json.Bool(a, "match_case");
                        fr.MatchWholeWord = Json.Bool(a, "whole_word");
                        fr.Forward = true;
                        // Wrap is set so the search does not restart from the top. The loop also
                        // stops after 5000 replacements.
                        fr.Wrap = 0;
                        while ((bool)fr.Execute() && n < 5000)
                        {
                            // A successful `Execute` moves `r` onto the match, so assigning `Text`
                            // replaces only that occurrence.
                            r.Text = repl;
                            // In live mode only the first 50 replacements are scrolled into view,
                            // with a pause between them, so long runs do not slow down.
                            if (Settings.Live && n < 50)
                            {
                                Show(doc, (int)r.End);
                                Thread.Sleep(80);
                            }
                            // Collapsing after the replacement makes the next search continue from
                            // there. Text just written, such as "a" replaced by "aa", is not
                            // searched again.
                            r.Collapse(0); n++;
                        }
                        return new Dictionary<string, object> { { "replaced", n } };
                    }
                case "format_text":
                    return FormatText(doc, a);
                case "insert_table":
                    {
                        var rows = Json.List(a, "values");
                        if (rows == null || rows.Count == 0) throw new Exception("no rows");
                        int cols = 1;
                        // The column count is the longest row's length, with a minimum of 1.
                        // Entries that are not lists still add a row, but leave it empty.
                        foreach (var rr in rows) { var rl = rr as System.Collections.IList; if (rl != null && rl.Count > cols) cols = rl.Count; }
                        dynamic marker;
                        var at = Point(doc, a, out marker);
                        int s = (int)at.Start;
                        // A paragraph is inserted at `s` before the table is added at that same
                        // position.
                        doc.Range(s, s).InsertParagraphBefore();
                        var t = doc.Tables.Add(doc.Range(s, s), rows.Count, cols);
                        for (int row = 0; row < rows.Count; row++)
                        {
                            var line = rows[row] as System.Collections.IList ?? new System.Collections.ArrayList();
                            for (int column = 0; column < cols; column++)
                                t.Cell(row + 1, column + 1).Range.Text = column < line.Count && line[column] != null ? Convert.ToString(line[column]) : "";
                            Show(doc, (int)t.Rows[row + 1].Range.End);
                        }
                        t.Borders.Enable = true;
                        // Header styling is on by default and is only skipped when `header` is
                        // given as false. It marks the first row as a heading row, makes it bold,
                        // and applies fixed font and shading colours.
                        if (!Json.Has(a, "header") || Json.Bool(a, "header"))
                        {
                            var hrow = t.Rows[1];
                            hrow.HeadingFormat = true;
                            hrow.Range.Font.Bold = true;
                            hrow.Range.Font.Color = 16777215;
                            hrow.Shading.BackgroundPatternColor = 4467231;
                        }
                        if (marker != null) marker.Delete();
                        return new Dictionary<string, object> { { "rows", rows.Count }, { "columns", cols } };
                    }
                case "add_comment":
                    var cr = doc.Content;
                    var finder = cr.Find;
                    finder.Text = Json.Str(a, "find"); finder.Forward = true; finder.Wrap = 0;
                    // Only the first match in the document is used, and the comment is anchored to
                    // that matched range. When nothing matches, an error entry is returned instead
                    // of an exception.
                    if (!(bool)finder.Execute()) return new Dictionary<string, object> { { "error", "text not found: " + Json.Str(a, "find") } };
                    doc.Comments.Add(cr, Json.Str(a, "comment"));
                    return new Dictionary<string, object> { { "ok", true } };
                case "set_header_footer":
                    {
                        int done = 0;
                        // Header and footer are each written only when their argument is present.
                        // Every section is counted, even when neither argument is given.
                        foreach (var sect in doc.Sections)
                        {
                            if (Json.Has(a, "header"))
                            {
                                var h = sect.Headers[1]; h.Range.Text = Json.Str(a, "header");
                            }
                            if (Json.Has(a, "footer")) { var f = sect.Footers[1]; f.Range.Text = Json.Str(a, "footer"); }
                            done++;
                        }
                        return new Dictionary<string, object> { { "sections", done } };
                    }
                case "insert_page_break":
                    dynamic brk;
                    dynamic unused;
                    // With no `index` the break goes at the end of the document. Otherwise the
                    // position is resolved as "after paragraph `index`" through `Point`.
                    if (!Json.Has(a, "index"))
                        brk = End(doc);
                    else brk = Point(doc, new Dictionary<string, object> { { "location", "after_paragraph" }, { "index", a["index"] } }, out unused);
                    brk.InsertBreak(7);
                    return new Dictionary<string, object> { { "ok", true } };
                default: throw new Exception("unknown tool " + name);
            }
        }
    }
}
