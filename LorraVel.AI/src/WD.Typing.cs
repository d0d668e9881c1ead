/*
 * Inserts text into a Word document at a character position, all at once or, when Settings.Live is
 * on, in timed chunks, with Show selecting and scrolling to each new end.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LorraVel.AI {
    internal static partial class WD {
        // insert `text` word-by-word (live typing); returns ending position
        private static int Type(dynamic doc, int pos, string text) {
            if (!Settings.Live || text.Length == 0) {
                doc.Range(pos, pos).InsertAfter(text);
                int end = pos + text.Length;
                Show(doc, end);
                return end;
            }
            // Each match is a non-space run with its trailing whitespace, or leading whitespace
            // alone, so the matches rebuild text exactly; "a b c d" gives "a ", "b ", "c ", "d".
            var matches = Regex.Matches(text, @"\S+\s*|\s+");
            int cursor = pos;
            int n = 0;
            var buf = new StringBuilder();
            foreach (Match m in matches) {
                buf.Append(m.Value);
                n++;
                // Flushes every third token, then pauses 25 ms; in the example "a b c " goes in
                // first and "d" waits for the final flush.
                if (n % 3 == 0) {
                    doc.Range(cursor, cursor).InsertAfter(buf.ToString());
                    cursor += buf.Length;
                    buf.Clear();
                    Show(doc, cursor);
                    Thread.Sleep(25);
                }
            }
            if (buf.Length > 0) {
                doc.Range(cursor, cursor).InsertAfter(buf.ToString());
                cursor += buf.Length;
                Show(doc, cursor);
            }
            return cursor;
        }

        // make inserted text visible in Word (scroll caret into view)
        private static void Show(dynamic doc, int pos) {
            if (!Settings.Live) return;
            try { // keep typed text on screen
                dynamic r = doc.Range(pos, pos);
                r.Select();
                doc.ActiveWindow.ScrollIntoView(r, false);
            } catch { }
            try { App.ScreenRefresh(); } catch { }
        }

        // Word.Style -> friendly string (tolerates missing/odd styles)
        private static string StyleName(object p) {
            // Any failure reading the style yields an empty string.
            try { return (string)((dynamic)p).Style.NameLocal; } catch { return ""; }
        }
    }
}
