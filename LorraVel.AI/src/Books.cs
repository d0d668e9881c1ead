using System;
using System.Collections.Generic;

namespace LorraVel.AI
{
    // Enumerating open Excel workbooks, and opening / reading one.
    internal static partial class Books
    {
        // The sheet to use when none is named — the first visible one, else the first.
        private static object SheetOf(dynamic wb, string sheet)
        {
            if (string.IsNullOrEmpty(sheet))
            {
                foreach (dynamic s in wb.Worksheets)
                    if ((int)s.Visible == -1) return s;   // first visible sheet
                // When every sheet is hidden, the first one is returned anyway rather than
                // failing.
                return wb.Worksheets[1];
            }
            try { return wb.Worksheets[sheet]; }          // by name
            catch { }
            int n;
            // A name lookup that fails is retried as a 1-based position, so "2" finds a sheet
            // called "2" first, else the second sheet.
            if (int.TryParse(sheet, out n))
                try { return wb.Worksheets[n]; } catch { } // or by position
            throw new Exception("'" + (string)wb.Name + "' has no sheet called '" + sheet + "'");
        }

        // One workbook, named — its sheets and their used ranges, without reading the cells.
        public static object Overview(string which)
        {
            dynamic book = Find(which);
            var sheets = new List<object>();
            foreach (dynamic s in book.Worksheets)
            {
                // UsedRange can include formatted but empty cells, so rows and columns may exceed
                // the data.
                dynamic used = s.UsedRange;
                sheets.Add(new Dictionary<string, object>
                {
                    { "name", (string)s.Name },
                    { "used_range", ((string)used.Address).Replace("$", "") },
                    { "rows", (int)used.Rows.Count },
                    { "columns", (int)used.Columns.Count }
                });
            }
            return new Dictionary<string, object>
            {
                { "workbook", (string)book.Name },
                { "path", (string)book.FullName },
                { "sheets", sheets },
                { "read_only", true }
            };
        }

        public static object SourceSheet(Dictionary<string, object> a)
        {
            return SheetOf(Find(Json.Str(a, "workbook")), Json.Str(a, "sheet"));
        }
    }
}
