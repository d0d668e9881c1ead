// Stand-in for Microsoft Office's Word: the stand-in Office host's application object, with only
// the members that the LorraVel AI add-in calls. A document is its text, in which every paragraph
// ends with "\r" (a table cell's with "\r\a"), with the formatting of each character beside it.
// Ranges follow their text when text is inserted or deleted before them, as Word's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Office.Word
{
    public class Application
    {
        readonly List<Document> documents = new List<Document>();
        internal Document Active;

        public string Name { get { return "Microsoft Word"; } }
        public Documents Documents { get; private set; }
        public Selection Selection { get; private set; }
        public long Hwnd { get; set; }
        /// <summary>Counts the changes, so the host's window knows when to show the document again.</summary>
        public int Changes { get; internal set; }

        public Application() { Documents = new Documents(this); Selection = new Selection(); }

        /// <summary>Throws as Word does when no document is open.</summary>
        public Document ActiveDocument
        {
            get
            {
                if (Active == null) throw new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098));
                return Active;
            }
        }
        public Window ActiveWindow { get { return ActiveDocument.ActiveWindow; } }
        public void ScreenRefresh() { Changes++; }

        /// <summary>Word's built-in styles by their WdBuiltinStyle ids.</summary>
        internal static readonly Dictionary<int, string> Builtin = new Dictionary<int, string>
        {
            { -1, "Normal" }, { -2, "Heading 1" }, { -3, "Heading 2" }, { -4, "Heading 3" }, { -5, "Heading 4" },
            { -6, "Heading 5" }, { -7, "Heading 6" }, { -8, "Heading 7" }, { -9, "Heading 8" }, { -10, "Heading 9" },
            { -35, "Caption" }, { -49, "List Bullet" }, { -50, "List Number" }, { -63, "Title" }, { -67, "Body Text" },
            { -75, "Subtitle" }, { -88, "Strong" }, { -89, "Emphasis" }, { -158, "No Spacing" }, { -180, "List Paragraph" },
            { -181, "Quote" }, { -182, "Intense Quote" }
        };
    }

    public class Documents : IEnumerable
    {
        readonly Application app;
        readonly List<Document> list = new List<Document>();
        internal Documents(Application app) { this.app = app; }

        public int Count { get { return list.Count; } }
        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }

        /// <summary>A new document, holding one empty paragraph, made active.</summary>
        public Document Add()
        {
            int n = 1;
            while (list.Any(d => d.Name == "Document" + n)) n++;
            return Opened(new Document(app, "Document" + n, new string[0]));
        }

        /// <summary>A .txt file opens as a document of its lines.</summary>
        public Document Open(string path)
        {
            // Any file is read as plain text, one paragraph per line, whereas Word parses its own
            // document formats.
            return Opened(new Document(app, Path.GetFileName(path), File.ReadAllLines(path)));
        }

        Document Opened(Document d)
        {
            list.Add(d);
            d.Activate();
            return d;
        }
    }

    public class Selection
    {
        public Range Range { get; internal set; }
    }

    public class Window
    {
        readonly Document doc;
        internal Window(Document doc) { this.doc = doc; }
        public long Hwnd { get { return doc.App.Hwnd; } }
        /// <summary>
        /// Does nothing here; Word scrolls the window so that the range is visible.
        /// </summary>
        public void ScrollIntoView(object range, bool start) { }
        public void Activate() { doc.Activate(); }
    }

    /// <summary>The formatting of one character; a paragraph's style and alignment are its mark's.</summary>
    internal class Fmt
    {
        public int Bold, Italic, Underline, Color = -16777216, Highlight, Alignment;
        public double Size = 11;
        public string Name = "Calibri", Style = "Normal";
        public Fmt Clone() { return (Fmt)MemberwiseClone(); }
    }

    public class Document
    {
        internal readonly Application App;
        internal readonly StringBuilder Text = new StringBuilder();
        internal readonly List<Fmt> Fmts = new List<Fmt>();
        readonly List<Range> ranges = new List<Range>();
        internal readonly List<Table> TableList = new List<Table>();
        internal readonly List<KeyValuePair<Range, string>> CommentList = new List<KeyValuePair<Range, string>>();

        public string Name { get; private set; }
        public Window ActiveWindow { get; private set; }
        public Comments Comments { get; private set; }
        public Section[] Sections { get; private set; }

        internal Document(Application app, string name, string[] lines)
        {
            App = app; Name = name;
            ActiveWindow = new Window(this);
            Comments = new Comments(this);
            // Sections is a plain array, so its one section sits at index 0, whereas Word's
            // Sections collection counts from 1.
            Sections = new[] { new Section() };
            foreach (var l in lines) Insert(Text.Length, l.Replace("\r", "") + "\r");
            if (Text.Length == 0) Insert(0, "\r");
        }

        public void Activate()
        {
            App.Active = this;
            App.Selection.Range = Range(0, 0);
            App.Changes++;
        }

        public Range Range(int start, int end)
        {
            if (start < 0 || end > Text.Length || start > end) throw new COMException("Value out of range", unchecked((int)0x800A1772));
            var r = new Range(this, start, end);
            ranges.Add(r);
            return r;
        }
        public Range Content { get { return Range(0, Text.Length); } }
        public Paragraphs Paragraphs { get { return new Paragraphs(this, 0, Text.Length); } }
        public Tables Tables { get { return new Tables(this); } }

        /// <summary>
        /// The statistic argument is ignored and runs of non-space characters are always counted as
        /// words, whereas Word returns pages, lines, characters and so on according to the value
        /// passed.
        /// </summary>
        public int ComputeStatistics(int statistic) { return Regex.Matches(Text.ToString(), @"[^\s\a\f]+").Count; }

        // ---- the text, its formatting, and the ranges over it

        internal void Insert(int pos, string s, Range grows = null)
        {
            if (s.Length == 0) return;
            Fmt like = pos > 0 && Text[pos - 1] != '\r' && Text[pos - 1] != '\a' ? Fmts[pos - 1] : pos < Fmts.Count ? Fmts[pos] : pos > 0 ? Fmts[pos - 1] : new Fmt();
            int mark = MarkAt(pos);
            Text.Insert(pos, s);
            var added = s.Select(c => { var f = like.Clone(); if (mark >= 0) { f.Style = Fmts[mark].Style; f.Alignment = Fmts[mark].Alignment; } return f; });
            Fmts.InsertRange(pos, added.ToList());
            foreach (var r in ranges)
            {
                if (r == grows) { r.End += s.Length; continue; }
                bool endsHere = r.End == pos && r.Start < pos;
                if (r.Start >= pos) r.Start += s.Length;
                if (r.End >= pos && !endsHere) r.End += s.Length;
            }
            App.Changes++;
        }

        internal void Delete(int start, int end)
        {
            // The last paragraph mark is never deleted.
            end = Math.Min(end, Text.Length - 1);
            if (end <= start) return;
            int n = end - start;
            Text.Remove(start, n);
            Fmts.RemoveRange(start, n);
            foreach (var r in ranges)
            {
                r.Start = r.Start <= start ? r.Start : Math.Max(start, r.Start - n);
                r.End = r.End <= start ? r.End : Math.Max(start, r.End - n);
            }
            TableList.RemoveAll(t => t.Span.End <= t.Span.Start);
            App.Changes++;
        }

        /// <summary>The paragraph mark at or after pos.</summary>
        internal int MarkAt(int pos)
        {
            for (int i = pos; i < Text.Length; i++) if (Text[i] == '\r') return i;
            return -1;
        }

        /// <summary>Each paragraph as its start and its end, past its mark.</summary>
        internal List<int[]> Spans(int start, int end)
        {
            var list = new List<int[]>();
            int s = 0;
            for (int i = 0; i < Text.Length; i++)
            {
                if (Text[i] != '\r') continue;
                int e = i + 1 < Text.Length && Text[i + 1] == '\a' ? i + 2 : i + 1;
                if (e > start && (s < end || s == start)) list.Add(new[] { s, e });
                s = e;
                i = e - 1;
            }
            return list;
        }

        internal Table TableAt(int pos) { return TableList.FirstOrDefault(t => pos >= t.Span.Start && pos < t.Span.End); }
    }

    public class Range
    {
        internal readonly Document Doc;
        public int Start { get; internal set; }
        public int End { get; internal set; }
        Find find;

        internal Range(Document doc, int start, int end) { Doc = doc; Start = start; End = end; }

        bool Cell { get { return End >= 2 && End <= Doc.Text.Length && Doc.Text[End - 1] == '\a' && Doc.TableAt(Start) != null; } }

        /// <summary>Set on a table cell, the text keeps the cell's end mark.</summary>
        public string Text
        {
            get { return Doc.Text.ToString(Start, End - Start); }
            set
            {
                // Text put into a table's first cell stays in the table.
                var table = Cell ? Doc.TableAt(Start) : null;
                int tableStart = table == null ? 0 : table.Span.Start;
                Doc.Delete(Start, table != null ? End - 2 : End);
                Doc.Insert(Start, value ?? "", this);
                if (table != null) table.Span.Start = tableStart;
                else End = Start + (value ?? "").Length;
            }
        }

        public void InsertAfter(string s) { int at = End; Doc.Insert(at, s, this); }
        public void InsertBefore(string s) { Doc.Insert(Start, s, this); }
        public void InsertParagraphAfter() { InsertAfter("\r"); }
        public void InsertParagraphBefore() { InsertBefore("\r"); }
        public void Delete() { Doc.Delete(Start, End); }
        /// <summary>
        /// The unit is ignored and End always moves by characters, with nothing returned, whereas
        /// Word moves by the unit given and returns how far it moved.
        /// </summary>
        public void MoveEnd(int unit, int count) { End = Math.Max(Start, Math.Min(Doc.Text.Length, End + count)); }
        /// <summary>0 collapses to the end, 1 to the start.</summary>
        public void Collapse(int direction) { if (direction == 0) Start = End; else End = Start; }
        public void Select() { Doc.App.Selection.Range = Doc.Range(Start, End); }

        public Paragraphs Paragraphs { get { return new Paragraphs(Doc, Start, End); } }
        public Font Font { get { return new Font(this); } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(this); } }
        public ListFormat ListFormat { get { return new ListFormat(Paragraphs.First.Style.NameLocal); } }
        public Find Find { get { return find ?? (find = new Find(this)); } }

        internal IEnumerable<Fmt> Chars { get { for (int i = Start; i < End; i++) yield return Doc.Fmts[i]; } }
        internal IEnumerable<Fmt> Marks { get { return Doc.Spans(Start, End).Select(s => Doc.Fmts[Doc.MarkAt(s[0])]); } }
        internal void Change(Action<Fmt> set, IEnumerable<Fmt> which) { foreach (var f in which.ToList()) set(f); Doc.App.Changes++; }

        /// <summary>A built-in style id or a style's name, set on the paragraphs the range covers.</summary>
        public object Style
        {
            get { return Paragraphs.First.Style; }
            set
            {
                // Any style name is accepted without a check, whereas Word throws when the name
                // matches no style in the document.
                string name = value as string;
                if (name == null && !Application.Builtin.TryGetValue(Convert.ToInt32(value), out name))
                    throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A1735));
                Change(f => f.Style = name, Marks);
            }
        }

        public int HighlightColorIndex
        {
            // Only the first character is read, whereas Word reports wdUndefined when the range
            // mixes highlight colours.
            get { return Start < End ? Doc.Fmts[Start].Highlight : 0; }
            set { Change(f => f.Highlight = value, Chars); }
        }

        /// <summary>12: whether the range is in a table.</summary>
        public object Information(int type) { return type == 12 ? (object)(Doc.TableAt(Start) != null) : null; }

        /// <summary>The cells of the table the range is in.</summary>
        public IEnumerable Cells { get { var t = Doc.TableAt(Start); return t == null ? new List<Cell>() : t.CellList(); } }

        /// <summary>An HTML file: each block element a paragraph, headings in their heading style.</summary>
        public void InsertFile(string path)
        {
            string html = File.ReadAllText(path);
            var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (body.Success) html = body.Groups[1].Value;
            // Only these block tags become paragraphs: table rows become plain paragraphs and
            // inline formatting is dropped, whereas Word converts the HTML, keeping formatting and
            // tables.
            var blocks = Regex.Matches(html, @"<(h[1-6]|p|li|div|blockquote|pre|tr)\b[^>]*>(.*?)</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => new { tag = m.Groups[1].Value.ToLowerInvariant(), text = m.Groups[2].Value }).ToList();
            if (blocks.Count == 0) blocks.Add(new { tag = "p", text = html });
            int at = Start;
            foreach (var b in blocks)
            {
                string text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(b.text, @"<br\s*/?>", "\v"), "<[^>]+>", "")).Trim();
                Doc.Insert(at, text + "\r");
                var p = Doc.Range(at, at + text.Length + 1);
                p.Style = b.tag[0] == 'h' ? "Heading " + b.tag[1] : b.tag == "li" ? "List Bullet" : "Normal";
                at += text.Length + 1;
            }
        }

        /// <summary>7: a page break.</summary>
        public void InsertBreak(int type) { InsertBefore("\f"); }
    }

    public class Find
    {
        readonly Range range;
        internal Find(Range range) { this.range = range; }
        public string Text { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool Forward { get; set; }
        public int Wrap { get; set; }
        public void ClearFormatting() { }

        /// <summary>The next match within the range, or from a collapsed range to the end; the range moves onto it.</summary>
        public bool Execute()
        {
            if (string.IsNullOrEmpty(Text)) return false;
            // Forward and Wrap are ignored, so the search always runs forward and never wraps,
            // unlike Word.
            int end = range.Start == range.End ? range.Doc.Text.Length : range.End;
            string text = range.Doc.Text.ToString(0, end);
            var cmp = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int i = text.IndexOf(Text, range.Start, cmp); i >= 0; i = text.IndexOf(Text, i + 1, cmp))
            {
                int e = i + Text.Length;
                if (MatchWholeWord && (i > 0 && char.IsLetterOrDigit(text[i - 1]) || e < text.Length && char.IsLetterOrDigit(text[e]))) continue;
                range.Start = i; range.End = e;
                return true;
            }
            return false;
        }
    }

    public class Font
    {
        readonly Range r;
        internal Font(Range r) { this.r = r; }
        /// <summary>
        /// Getters read the first character even when the range mixes formatting, where Word
        /// reports wdUndefined, or an empty name, for mixed values.
        /// </summary>
        Fmt First { get { return r.Start < r.End ? r.Doc.Fmts[r.Start] : r.Doc.Fmts[Math.Min(r.Start, r.Doc.Fmts.Count - 1)]; } }
        /// <summary>Word's True is -1; it takes true or any number other than 0 for it.</summary>
        public object Bold { get { return First.Bold; } set { r.Change(f => f.Bold = On(value) ? -1 : 0, r.Chars); } }
        public object Italic { get { return First.Italic; } set { r.Change(f => f.Italic = On(value) ? -1 : 0, r.Chars); } }
        /// <summary>1 is a single underline.</summary>
        public object Underline { get { return First.Underline; } set { r.Change(f => f.Underline = On(value) ? 1 : 0, r.Chars); } }
        static bool On(object v) { return v is bool ? (bool)v : Convert.ToInt32(v) != 0; }
        public int Color { get { return First.Color; } set { r.Change(f => f.Color = value, r.Chars); } }
        public double Size { get { return First.Size; } set { r.Change(f => f.Size = value, r.Chars); } }
        public string Name { get { return First.Name; } set { r.Change(f => f.Name = value, r.Chars); } }
    }

    public class ParagraphFormat
    {
        readonly Range r;
        internal ParagraphFormat(Range r) { this.r = r; }
        /// <summary>0 left, 1 centre, 2 right, 3 justified.</summary>
        public int Alignment { get { return r.Marks.First().Alignment; } set { r.Change(f => f.Alignment = value, r.Marks); } }
    }

    public class ListFormat
    {
        /// <summary>
        /// ListType comes from the style name alone, whereas Word reports the list formatting
        /// actually applied, which a paragraph of any style can have.
        /// </summary>
        internal ListFormat(string style) { ListType = style.StartsWith("List Bullet") ? 2 : style.StartsWith("List Number") ? 3 : 0; }
        public int ListType { get; private set; }
    }

    public class Style
    {
        internal Style(string name) { NameLocal = name; }
        public string NameLocal { get; private set; }
    }

    public class Paragraph
    {
        readonly Document doc;
        readonly int start, end;
        internal Paragraph(Document doc, int start, int end) { this.doc = doc; this.start = start; this.end = end; }
        public Range Range { get { return doc.Range(start, end); } }
        public Style Style { get { return new Style(doc.Fmts[doc.MarkAt(start)].Style); } }
        /// <summary>1 to 9 for Heading 1 to 9, 10 for body text.</summary>
        public int OutlineLevel
        {
            get
            {
                var m = Regex.Match(Style.NameLocal, @"^Heading ([1-9])$");
                return m.Success ? int.Parse(m.Groups[1].Value) : 10;
            }
        }
    }

    public class Paragraphs : IEnumerable
    {
        readonly Document doc;
        readonly List<int[]> spans;
        internal Paragraphs(Document doc, int start, int end) { this.doc = doc; spans = doc.Spans(start, end); }
        public int Count { get { return spans.Count; } }
        /// <summary>1-based.</summary>
        public Paragraph this[int i]
        {
            get
            {
                if (i < 1 || i > spans.Count) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A1735));
                return new Paragraph(doc, spans[i - 1][0], spans[i - 1][1]);
            }
        }
        public Paragraph First { get { return this[1]; } }
        public Paragraph Last { get { return this[spans.Count]; } }
        public IEnumerator GetEnumerator() { return spans.Select(s => new Paragraph(doc, s[0], s[1])).ToList().GetEnumerator(); }
    }

    public class Tables : IEnumerable
    {
        readonly Document doc;
        internal Tables(Document doc) { this.doc = doc; }
        public IEnumerator GetEnumerator() { return doc.TableList.OrderBy(t => t.Span.Start).ToList().GetEnumerator(); }

        /// <summary>A table at the range's start: each cell a paragraph ending in "\r\a".</summary>
        public Table Add(Range at, int rows, int columns)
        {
            // The table is inserted before the range's text, whereas Word's Tables.Add replaces a
            // range that is not collapsed.
            int s = at.Start;
            var span = doc.Range(s, s);
            doc.Insert(s, string.Concat(Enumerable.Repeat("\r\a", rows * columns)), span);
            var t = new Table(doc, span, columns);
            doc.TableList.Add(t);
            return t;
        }
    }

    public class Table
    {
        readonly Document doc;
        internal readonly Range Span;
        readonly int columns;
        internal Table(Document doc, Range span, int columns) { this.doc = doc; Span = span; this.columns = columns; Borders = new Borders(); }

        public Range Range { get { return doc.Range(Span.Start, Span.End); } }
        public Borders Borders { get; private set; }
        public Rows Rows { get { return new Rows(this); } }
        internal readonly Dictionary<int, Row> RowList = new Dictionary<int, Row>();
        public Cell Cell(int row, int column) { return CellList()[(row - 1) * columns + column - 1]; }

        internal List<Cell> CellList()
        {
            var cells = new List<Cell>();
            int s = Span.Start;
            foreach (var p in doc.Spans(Span.Start, Span.End).Where(p => p[1] <= Span.End))
            {
                cells.Add(new Cell(doc, s, p[1], cells.Count / columns + 1));
                s = p[1];
            }
            return cells;
        }
        internal int RowCount { get { return CellList().Count / columns; } }
        internal Range RowRange(int row) { var c = CellList().Skip((row - 1) * columns).Take(columns).ToList(); return doc.Range(c[0].Start, c[c.Count - 1].End); }
    }

    public class Cell
    {
        readonly Document doc;
        internal readonly int Start, End;
        internal Cell(Document doc, int start, int end, int row) { this.doc = doc; Start = start; End = end; RowIndex = row; }
        public int RowIndex { get; private set; }
        public Range Range { get { return doc.Range(Start, End); } }
    }

    public class Rows
    {
        readonly Table table;
        internal Rows(Table table) { this.table = table; }
        public int Count { get { return table.RowCount; } }
        public Row this[int i] { get { Row r; return table.RowList.TryGetValue(i, out r) ? r : table.RowList[i] = new Row(table, i); } }
    }

    public class Row
    {
        readonly Table table;
        readonly int index;
        internal Row(Table table, int index) { this.table = table; this.index = index; Shading = new Shading(); }
        public Range Range { get { return table.RowRange(index); } }
        public bool HeadingFormat { get; set; }
        public Shading Shading { get; private set; }
    }

    public class Shading { public int BackgroundPatternColor { get; set; } }
    public class Borders { public bool Enable { get; set; } }

    public class Comments
    {
        readonly Document doc;
        internal Comments(Document doc) { this.doc = doc; }
        public int Count { get { return doc.CommentList.Count; } }
        /// <summary>
        /// Nothing is returned here, whereas Word's Comments.Add returns the new Comment.
        /// </summary>
        public void Add(Range range, string text) { doc.CommentList.Add(new KeyValuePair<Range, string>(doc.Range(range.Start, range.End), text)); doc.App.Changes++; }
    }

    public class Section
    {
        /// <summary>
        /// Only the primary header and footer exist, so indexes 2 and 3 throw here, whereas Word
        /// also gives the first-page and even-page ones.
        /// </summary>
        public Section() { Headers = new[] { null, new HeaderFooter() }; Footers = new[] { null, new HeaderFooter() }; }
        /// <summary>[1] is the primary header or footer.</summary>
        public HeaderFooter[] Headers { get; private set; }
        public HeaderFooter[] Footers { get; private set; }
    }

    public class HeaderFooter
    {
        public HeaderFooter() { Range = new Story(); }
        public Story Range { get; private set; }
    }

    /// <summary>The text of a header or footer.</summary>
    public class Story { public string Text { get; set; } }
}
