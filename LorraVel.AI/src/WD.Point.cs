/*
 * Turns a "location" argument (default "end") and an optional paragraph index into a collapsed
 * Word range where new content goes. Paragraph cases work from the paragraph WD.Para returns,
 * selection cases from the current selection, and unknown locations fall back to WD.End. Only
 * "replace_paragraph" fills toDelete, returning the old paragraph's range while inserting at its
 * start.
 */
using System.Collections.Generic;

namespace LorraVel.AI
{
    internal static partial class WD
    {
        private static dynamic Point(dynamic doc, Dictionary<string, object> a, out object toDelete)
        {
            // Cleared first so every case except "replace_paragraph" reports nothing to remove.
            toDelete = null;
            string location = Json.Str(a, "location") ?? "end";
            int count = (int)doc.Paragraphs.Count;
            int index = Json.Int(a, "index", -1);
            switch (location)
            {
                case "start":
                    return doc.Range(0, 0);
                case "before_paragraph":
                    {
                        dynamic match = WD.Para(doc, index);
                        return doc.Range((int)match.Range.Start, (int)match.Range.Start);
                    }
                case "replace_paragraph":
                    {
                        dynamic match = WD.Para(doc, index);
                        toDelete = match.Range;
                        return doc.Range((int)match.Range.Start, (int)match.Range.Start);
                    }
                case "after_paragraph":
                    WD.Para(doc, index);
                    // The index is treated as zero-based against Word's one-based collection: with
                    // 3 paragraphs and index 1, 2 < 3, so Paragraphs[3] is the next one, while
                    // index 2 goes to the end.
                    if (index + 1 < count)
                    {
                        dynamic next = doc.Paragraphs[index + 2];
                        return doc.Range((int)next.Range.Start, (int)next.Range.Start);
                    }
                    else
                    {
                        return WD.End(doc);
                    }
                case "replace_selection":
                    {
                        var selection = App.Selection.Range;
                        var start = (int)selection.Start;
                        if ((int)selection.End > start) selection.Delete();
                        var r = doc.Range(start, start);
                        // The new paragraph mark is one character, so start + 1 lies just after
                        // it.
                        r.InsertParagraphAfter();
                        return doc.Range(start + 1, start + 1);
                    }
                case "after_selection":
                    {
                        var last = App.Selection.Range.Paragraphs.Last;
                        var end = (int)last.Range.End;
                        // A last paragraph that reaches the end of the content has no point after
                        // it inside the content, so WD.End is used instead.
                        if (end >= (int)doc.Content.End)
                        {
                            return WD.End(doc);
                        }
                        return doc.Range(end, end);
                    }
                default:
                    return WD.End(doc);
            }
        }
    }
}
