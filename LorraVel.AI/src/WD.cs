/*
 * Helpers that reach Word through the late-bound application object. They get or create a
 * document, apply styles by name, read range text without trailing markers, and fetch paragraphs
 * by zero-based index.
 */
using System;
using System.Collections.Generic;

namespace LorraVel.AI
{
    internal static partial class WD
    {
        private static dynamic App { get { return Connect.App; } }

        private static dynamic Doc()
        {
            object d = null;
            // If reading ActiveDocument throws, d stays null and a new document is added instead.
            try { d = App.ActiveDocument; } catch { }
            return d != null ? d : App.Documents.Add();
        }

        // Word's built-in styles by name, with the WdBuiltinStyle ids that set them in any language.
        private static readonly Dictionary<string, int> Builtin = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Normal", -1 }, { "Heading 1", -2 }, { "Heading 2", -3 }, { "Heading 3", -4 }, { "Heading 4", -5 },
            { "Heading 5", -6 }, { "Heading 6", -7 }, { "Heading 7", -8 }, { "Heading 8", -9 }, { "Heading 9", -10 },
            { "Caption", -35 }, { "List Bullet", -49 }, { "List Number", -50 }, { "Title", -63 }, { "Body Text", -67 },
            { "Subtitle", -75 }, { "Strong", -88 }, { "Emphasis", -89 }, { "No Spacing", -158 }, { "List Paragraph", -180 },
            { "Quote", -181 }, { "Intense Quote", -182 }
        };
        private static void SetStyle(dynamic rng, string style)
        {
            if (string.IsNullOrEmpty(style)) return;
            int bi;
            // The trim only affects the lookup; a name not in the table is passed to Word
            // untrimmed.
            if (Builtin.TryGetValue(style.Trim(), out bi)) rng.Style = bi;
            else rng.Style = style;
        }
        private static string Text(dynamic rng) { return ((string)rng.Text ?? "").TrimEnd('\r', '\u0007' /* cell markers */); }
        private static object Para(dynamic doc, int i)
        {
            int n = (int)doc.Paragraphs.Count;
            if (i < 0 || i >= n)
                throw new Exception("paragraph index " + i + " does not exist (0-" + (n - 1) + "). Read the document again.");
            // Word's Paragraphs collection is one-based, so index 0 reads Paragraphs[1].
            return doc.Paragraphs[i + 1];
        }
    }
}
