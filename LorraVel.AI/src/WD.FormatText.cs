/*
 * Applies font, highlight, alignment and style settings from an argument dictionary to ranges of a
 * document. Targets come from a text search, a window of paragraphs, or the current selection. All
 * ranges are gathered first, then each is formatted, with an optional select-and-scroll pause when
 * Settings.Live is set, and the range count is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LorraVel.AI
{
static partial class WD
{
    static object FormatText(dynamic doc, Dictionary<string, object> a)
    {
        List<object> rs = new List<object>();
        if (Json.Has(a, "find"))
        {
            dynamic content = doc.Content, f = content.Find;
            f.Text = Json.Str(a, "find");
            f.MatchCase = true; f.Forward = true; f.Wrap = 0;
            // Each match is copied into a new range before Collapse(0) moves content past it, so the
            // next Execute searches onward; Wrap 0 stops at the end instead of looping, and at
            // most 500 ranges are kept.
            while ((bool)f.Execute() && rs.Count < 500) { rs.Add(doc.Range((int)content.Start, (int)content.End)); content.Collapse(0); }
        }
        else if (Json.Has(a, "start"))
        {
            int s = Json.Int(a, "start", 0), n = Math.Max(1, Json.Int(a, "count", 1));
            Para(doc, s);
            var ps = doc.Paragraphs; int total = (int)ps.Count;
            // The paragraph collection is 1-based, so index i maps to i + 1, and the loop stops at
            // the last paragraph: start 2, count 3 with 4 paragraphs formats paragraphs 3 and 4.
            for (int i = s; i < Math.Min(total, s + n); i++) rs.Add(ps[i + 1].Range);
        }
        else rs.Add(App.Selection.Range);
        string al = (Json.Str(a, "alignment") ?? "").ToLowerInvariant();
        // Missing or unrecognized alignment gives -1, which leaves alignment unchanged.
        int ali = al == "left" ? 0 : (al == "center" || al == "centre" || al == "centered" ? 1 : (al == "right" ? 2 : (al == "justify" || al == "justified" ? 3 : -1)));
        foreach (dynamic r in rs)
        {
            // Preview errors are swallowed, so formatting still runs.
            if (Settings.Live) { try { r.Select(); doc.ActiveWindow.ScrollIntoView(r, true); App.ScreenRefresh(); } catch { } Thread.Sleep(120); }
            dynamic f = r.Font;
            if (Json.Has(a, "bold")) f.Bold = Json.Bool(a, "bold") ? 1 : 0;
            if (Json.Has(a, "italic")) f.Italic = Json.Bool(a, "italic") ? 1 : 0;
            if (Json.Has(a, "underline")) f.Underline = Json.Bool(a, "underline") ? 1 : 0;
            if (Json.Has(a, "color")) f.Color = Tools.Color(Json.Str(a, "color"));
            // Any value other than "none" sets index 7, while "none" clears it to 0.
            if (Json.Has(a, "highlight")) r.HighlightColorIndex = (Json.Str(a, "highlight") ?? "").Equals("none", StringComparison.OrdinalIgnoreCase) ? 0 : 7;
            if (Json.Has(a, "size")) f.Size = Json.Num(a, "size", 11);
            if (Json.Has(a, "font")) f.Name = Json.Str(a, "font");
            if (ali >= 0) r.ParagraphFormat.Alignment = ali;
            if (Json.Has(a, "style")) SetStyle(r, Json.Str(a, "style"));
        }
        // This counts ranges, not formatted characters.
        return new Dictionary<string, object>() { { "formatted", rs.Count } };
    }
}
}
