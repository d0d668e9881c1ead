// Stand-in for Microsoft Office's Excel: the stand-in Office host's application object, with
// only the members that the LorraVel AI add-in calls, behaving as Excel does where the add-in
// relies on it. Workbooks are read with ExcelDataReader and never saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace Office.Excel
{
    public class Application
    {
        public string Name { get { return "Microsoft Excel"; } }
        public Workbooks Workbooks { get; private set; }
        public Workbook ActiveWorkbook { get; internal set; }
        public Worksheet ActiveSheet { get { return ActiveWorkbook == null ? null : ActiveWorkbook.ActiveSheet; } }
        public Range Selection { get; internal set; }
        public bool ScreenUpdating { get; set; }
        public object StatusBar { get; set; }
        public bool DisplayAlerts { get; set; }
        public Window ActiveWindow { get; private set; }
        public long Hwnd { get; set; }
        /// <summary>Counts the changes, so the host's window knows when to show the sheet again.</summary>
        public int Changes { get; internal set; }

        public Application()
        {
            Workbooks = new Workbooks(this);
            ActiveWindow = new Window();
            ScreenUpdating = DisplayAlerts = true;
            StatusBar = false;
        }

        /// <summary>"'Book.xlam'!Macro": true when that workbook is open; Excel's error when it is not.</summary>
        public object Run(string macro, object arg = null)
        {
            string book = macro.Contains("!") ? macro.Substring(0, macro.LastIndexOf('!')).Trim('\'') : "";
            if (Workbooks.Cast<Workbook>().Any(w => w.Name.Equals(book, StringComparison.OrdinalIgnoreCase))) return true;
            throw new COMException("Cannot run the macro '" + macro + "'. The macro may not be available in this workbook or all macros may be disabled.", unchecked((int)0x800A03EC));
        }
    }

    public class Window
    {
        public bool FreezePanes { get; set; }
        public bool Visible { get; set; }
        public Window() { Visible = true; }
    }

    public class Workbooks : IEnumerable
    {
        readonly Application app;
        readonly List<Workbook> list = new List<Workbook>();
        internal Workbooks(Application app) { this.app = app; }

        public int Count { get { return list.Count; } }
        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }

        public Workbook Add()
        {
            int n = 1;
            while (list.Any(w => w.Name == "Book" + n)) n++;
            var wb = new Workbook(app, "Book" + n, "Book" + n);
            wb.Worksheets.Add(Type.Missing, Type.Missing);
            return Opened(wb);
        }

        /// <summary>Opens a .xlsx, .xlsm, .xls or .csv file; an .xlam add-in is added by its name.</summary>
        public Workbook Open(string path, params object[] options)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new COMException("Sorry, we couldn't find " + path + ". Is it possible it was moved, renamed or deleted?", unchecked((int)0x800A03EC));
            var open = list.FirstOrDefault(w => w.FullName.Equals(full, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            var wb = new Workbook(app, Path.GetFileName(full), full);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            if (ext != ".xlam")
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = ext == ".csv" ? ExcelReaderFactory.CreateCsvReader(fs) : ExcelReaderFactory.CreateReader(fs))
                {
                    try
                    {
                        do
                        {
                            var ws = wb.Worksheets.Add(Type.Missing, wb.Worksheets.Count == 0 ? Type.Missing : (object)wb.Worksheets[wb.Worksheets.Count]);
                            ws.Name = ext == ".csv" ? Path.GetFileNameWithoutExtension(full) : reader.Name;
                            if (ext != ".csv" && reader.VisibleState != "visible") ws.Visible = 0;
                            for (int r = 1; reader.Read(); r++)
                                for (int c = 0; c < reader.FieldCount; c++)
                                {
                                    // Excel reads a number in a .csv file as a number.
                                    object v = reader.GetValue(c);
                                    double d;
                                    if (ext == ".csv" && double.TryParse(v as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) v = d;
                                    ws.Set(r, c + 1, v);
                                }
                        } while (reader.NextResult());
                    }
                    catch (Exception e) when (!(e is COMException))
                    {
                        throw new COMException("Excel cannot open the file '" + wb.Name + "' because the file format or file extension is not valid.", unchecked((int)0x800A03EC));
                    }
                }
            // An add-in is open, but it never becomes the active workbook.
            if (ext == ".xlam") { list.Add(wb); return wb; }
            // Each sheet read became the active one; Excel opens the workbook on its first.
            wb.ActiveSheet = null;
            return Opened(wb);
        }

        Workbook Opened(Workbook wb)
        {
            list.Add(wb);
            wb.Activate();
            return wb;
        }

        internal void Remove(Workbook wb)
        {
            list.Remove(wb);
            if (app.ActiveWorkbook == wb) app.ActiveWorkbook = null;
            var next = list.LastOrDefault(w => w.Worksheets.Count > 0);
            if (app.ActiveWorkbook == null && next != null) next.Activate();
            app.Changes++;
        }
    }

    public class Workbook
    {
        internal readonly Application App;
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public Worksheets Worksheets { get; private set; }
        public Windows Windows { get; private set; }
        internal Worksheet ActiveSheet;

        internal Workbook(Application app, string name, string full)
        {
            App = app; Name = name; FullName = full;
            Worksheets = new Worksheets(this);
            Windows = new Windows();
        }

        public void Activate()
        {
            App.ActiveWorkbook = this;
            if (ActiveSheet == null && Worksheets.Count > 0) ActiveSheet = Worksheets[1];
            if (ActiveSheet != null) App.Selection = ActiveSheet.Range["A1"];
            App.Changes++;
        }

        public void Close(bool save = false) { App.Workbooks.Remove(this); }

        /// <summary>Links to other workbooks: the stand-in keeps no formulas, so there are none.</summary>
        public object LinkSources(int type) { return null; }
        public void BreakLink(string name, int type) { }
    }

    public class Windows
    {
        readonly Window window = new Window();
        public Window this[int i] { get { if (i != 1) throw new COMException("Invalid index.", unchecked((int)0x8002000B)); return window; } }
    }

    public class Worksheets : IEnumerable
    {
        readonly Workbook book;
        readonly List<Worksheet> list = new List<Worksheet>();
        internal Worksheets(Workbook book) { this.book = book; }

        public int Count { get { return list.Count; } }
        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }

        /// <summary>By name, or by 1-based position; a missing one throws as Excel does.</summary>
        public Worksheet this[object index]
        {
            get
            {
                Worksheet ws = index is string
                    ? list.FirstOrDefault(s => s.Name.Equals((string)index, StringComparison.OrdinalIgnoreCase))
                    : Convert.ToInt32(index) >= 1 && Convert.ToInt32(index) <= list.Count ? list[Convert.ToInt32(index) - 1] : null;
                if (ws == null) throw new COMException("Invalid index.", unchecked((int)0x8002000B));
                return ws;
            }
        }

        /// <summary>A new sheet before or after the one given (else before the active one), made active.</summary>
        public Worksheet Add(object before, object after)
        {
            int n = 1;
            while (list.Any(s => s.Name.Equals("Sheet" + n, StringComparison.OrdinalIgnoreCase))) n++;
            return Insert(new Worksheet(book, "Sheet" + n), before as Worksheet, after as Worksheet);
        }

        internal Worksheet Insert(Worksheet ws, Worksheet before, Worksheet after)
        {
            int at = after != null ? list.IndexOf(after) + 1 : before != null ? list.IndexOf(before) : book.ActiveSheet != null ? list.IndexOf(book.ActiveSheet) : list.Count;
            list.Insert(Math.Max(0, at), ws);
            ws.Activate();
            return ws;
        }

        internal bool Has(string name) { return list.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly Dictionary<(int, int), object> Values = new Dictionary<(int, int), object>();
        internal readonly Dictionary<(int, int), Format> Formats = new Dictionary<(int, int), Format>();
        string name;

        internal Worksheet(Workbook book, string name) { Book = book; this.name = name; Visible = -1; Range = new RangeAccess(this); }

        public string Name
        {
            get { return name; }
            set
            {
                if (!value.Equals(name, StringComparison.OrdinalIgnoreCase) && Book.Worksheets.Has(value))
                    throw new COMException("That name is already taken. Try a different one.", unchecked((int)0x800A03EC));
                name = value; Book.App.Changes++;
            }
        }
        /// <summary>-1 shown, 0 hidden.</summary>
        public int Visible { get; set; }
        public RangeAccess Range { get; private set; }
        public Range Cells { get { return new Range(this, 1, 1, 1048576, 16384); } }

        /// <summary>From the first to the last cell that holds a value; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                if (Values.Count == 0) return new Range(this, 1, 1, 1, 1);
                return new Range(this, Values.Keys.Min(k => k.Item1), Values.Keys.Min(k => k.Item2),
                                       Values.Keys.Max(k => k.Item1), Values.Keys.Max(k => k.Item2));
            }
        }

        public void Activate()
        {
            Book.ActiveSheet = this;
            Book.Activate();
        }

        /// <summary>A copy with its values and formats, before or after a sheet of any open workbook.</summary>
        public void Copy(object before, object after)
        {
            var to = (after as Worksheet) ?? (before as Worksheet);
            string copy = name;
            for (int n = 2; to.Book.Worksheets.Has(copy); n++) copy = name + " (" + n + ")";
            var ws = new Worksheet(to.Book, copy) { Visible = Visible };
            foreach (var kv in Values) ws.Values[kv.Key] = kv.Value;
            foreach (var kv in Formats) ws.Formats[kv.Key] = kv.Value.Clone();
            to.Book.Worksheets.Insert(ws, before as Worksheet, after as Worksheet);
        }

        internal void Set(int r, int c, object v)
        {
            if (v is int || v is long || v is float || v is decimal || v is short) v = Convert.ToDouble(v);
            else if (v is DateTime) v = ((DateTime)v).ToOADate();
            if (v == null || (v is string && ((string)v).Length == 0)) Values.Remove((r, c));
            else Values[(r, c)] = v;
        }

        internal object Get(int r, int c) { object v; return Values.TryGetValue((r, c), out v) ? v : null; }

        internal Format FormatOf(int r, int c)
        {
            Format f;
            if (!Formats.TryGetValue((r, c), out f)) Formats[(r, c)] = f = new Format();
            return f;
        }
    }

    /// <summary>What Worksheet.Range[...] reads: an address, or the two corner cells.</summary>
    public class RangeAccess
    {
        readonly Worksheet sheet;
        internal RangeAccess(Worksheet sheet) { this.sheet = sheet; }

        public Range this[object cell1] { get { return cell1 is Range ? (Range)cell1 : Range.Parse(sheet, (string)cell1); } }
        public Range this[object cell1, object cell2]
        {
            get
            {
                Range a = this[cell1], b = this[cell2];
                return new Range(sheet, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
            }
        }
    }

    internal class Format
    {
        public bool Bold;
        public int Color, Fill = -1;
        public Format Clone() { return (Format)MemberwiseClone(); }
    }

    public class Range
    {
        internal readonly Worksheet Sheet;
        internal readonly int R1, C1, R2, C2;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2) { Sheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; }

        internal static Range Parse(Worksheet sheet, string address)
        {
            var parts = address.Replace("$", "").Split(':');
            var m1 = Cell(parts[0]);
            var m2 = parts.Length > 1 ? Cell(parts[1]) : m1;
            if (m1 == null || m2 == null) throw new COMException("Exception from HRESULT: 0x800A03EC", unchecked((int)0x800A03EC));
            return new Range(sheet, Math.Min(m1[0], m2[0]), Math.Min(m1[1], m2[1]), Math.Max(m1[0], m2[0]), Math.Max(m1[1], m2[1]));
        }

        static int[] Cell(string a)
        {
            var m = Regex.Match(a.Trim(), "^([A-Za-z]{1,3})([0-9]+)$");
            if (!m.Success) return null;
            int c = 0;
            foreach (char ch in m.Groups[1].Value.ToUpperInvariant()) c = c * 26 + (ch - 'A' + 1);
            return new[] { int.Parse(m.Groups[2].Value), c };
        }

        internal static string Column(int c)
        {
            string s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        public string Address
        {
            get
            {
                string a = "$" + Column(C1) + "$" + R1;
                return R1 == R2 && C1 == C2 ? a : a + ":$" + Column(C2) + "$" + R2;
            }
        }

        public Axis Rows { get { return new Axis(R2 - R1 + 1); } }
        public Axis Columns { get { return new Axis(C2 - C1 + 1); } }
        public Font Font { get { return new Font(this); } }
        public Interior Interior { get { return new Interior(this); } }

        /// <summary>A cell, counted from this range's top left corner.</summary>
        public Range this[int row, int column] { get { return new Range(Sheet, R1 + row - 1, C1 + column - 1, R1 + row - 1, C1 + column - 1); } }

        /// <summary>One cell gives its value; more give a 1-based array. Set from a value, or an array of any base.</summary>
        public object Value2
        {
            get
            {
                if (R1 == R2 && C1 == C2) return Sheet.Get(R1, C1);
                var a = (object[,])Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++) a[r - R1 + 1, c - C1 + 1] = Sheet.Get(r, c);
                return a;
            }
            set
            {
                var a = value as Array;
                if (a != null && a.Rank == 2)
                {
                    int r0 = a.GetLowerBound(0), c0 = a.GetLowerBound(1);
                    for (int r = R1; r <= R2; r++)
                        for (int c = C1; c <= C2; c++)
                            Sheet.Set(r, c, r - R1 < a.GetLength(0) && c - C1 < a.GetLength(1) ? a.GetValue(r0 + r - R1, c0 + c - C1) : null);
                }
                else
                    for (int r = R1; r <= R2; r++)
                        for (int c = C1; c <= C2; c++) Sheet.Set(r, c, value);
                Sheet.Book.App.Changes++;
            }
        }

        public void Clear()
        {
            foreach (var k in Sheet.Values.Keys.Where(In).ToList()) Sheet.Values.Remove(k);
            foreach (var k in Sheet.Formats.Keys.Where(In).ToList()) Sheet.Formats.Remove(k);
            Sheet.Book.App.Changes++;
        }

        public void Select()
        {
            Sheet.Activate();
            Sheet.Book.App.Selection = this;
        }

        bool In((int, int) k) { return k.Item1 >= R1 && k.Item1 <= R2 && k.Item2 >= C1 && k.Item2 <= C2; }

        internal void Each(Action<Format> set)
        {
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++) set(Sheet.FormatOf(r, c));
            Sheet.Book.App.Changes++;
        }
    }

    public class Axis
    {
        public int Count { get; private set; }
        internal Axis(int count) { Count = count; }
        public void AutoFit() { }
    }

    public class Font
    {
        readonly Range range;
        internal Font(Range range) { this.range = range; }
        public bool Bold { get { return range.Sheet.FormatOf(range.R1, range.C1).Bold; } set { range.Each(f => f.Bold = value); } }
        public int Color { get { return range.Sheet.FormatOf(range.R1, range.C1).Color; } set { range.Each(f => f.Color = value); } }
    }

    public class Interior
    {
        readonly Range range;
        internal Interior(Range range) { this.range = range; }
        public int Color { get { return range.Sheet.FormatOf(range.R1, range.C1).Fill; } set { range.Each(f => f.Fill = value); } }
    }
}
