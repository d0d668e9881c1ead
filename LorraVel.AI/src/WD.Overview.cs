/*
 * Builds a summary of a document object as nested dictionaries and lists: heading paragraphs,
 * early non-empty paragraphs, table row counts, a word count and the current selection text. Reads
 * of outline level, statistics and selection that throw fall back to defaults, so the summary is
 * still returned.
 */
using System.Collections.Generic;

namespace LorraVel.AI
{
    internal static partial class WD
    {
        // ---------------------------------------------------------- read

        private static object Overview(dynamic doc)
        {
            List<object> headings = new List<object>();
            List<object> intro = new List<object>();
            int i = 0;
            foreach (dynamic p in doc.Paragraphs)
            {
                string t = Text(p.Range);
                if (t.Length > 0)
                {
                    // 10 is the fallback when OutlineLevel can't be read, and only levels below 10
                    // count as headings, capped at 200 entries.
                    int lvl = 10;
                    try { lvl = (int)p.OutlineLevel; } catch { }
                    if (lvl < 10 && headings.Count < 200)
                        headings.Add(new Dictionary<string, object>
                            { { "index", i }, { "style", StyleName(p) },
                              { "text", t.Length > 120 ? t.Substring(0, 120) : t } });
                    // i counts every paragraph, empty ones included, so intro holds the non-empty
                    // paragraphs among indices 0 to 24, not 25 entries.
                    if (i < 25)
                        intro.Add(new Dictionary<string, object>
                            { { "index", i }, { "style", StyleName(p) },
                              { "text", t.Length > 200 ? t.Substring(0, 200) : t } });
                }
                i++;
                // Stops after 5001 paragraphs only once a heading was found; otherwise the whole
                // document is scanned.
                if (i > 5000 && headings.Count > 0) break;
            }
            List<object> tables = new List<object>();
            int ti = 0;
            foreach (dynamic tb in doc.Tables)
            {
                tables.Add(new Dictionary<string, object>
                    { { "index", ti++ }, { "rows", (int)tb.Rows.Count } });
                // ti is incremented before this check, so 51 tables are recorded before breaking.
                if (ti > 50) break;
            }
            int words = 0;
            try { words = (int)doc.ComputeStatistics(0); } catch { }
            string sel = "";
            try { sel = Text(App.Selection.Range); } catch { }
            // "empty" is also true when word statistics failed; a selection longer than 3000
            // characters is cut, and an empty or unreadable one becomes a placeholder.
            return new Dictionary<string, object>{
                { "document", (string)doc.Name },
                { "paragraphs", (int)doc.Paragraphs.Count },
                { "words", words },
                { "empty", words == 0 },
                { "headings", headings },
                { "tables", tables },
                { "selection", sel.Length == 0 ? "(nothing selected)" : (sel.Length > 3000 ? sel.Substring(0, 3000) : sel) },
                { "first_paragraphs", intro }
            };
        }
    }
}
