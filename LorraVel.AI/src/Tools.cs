using System;
using System.Collections.Generic;
using System.Globalization;

namespace LorraVel.AI
{
    /// <summary>Runs one AI tool call in the current host: Word's tools, or Excel's workbook tools.</summary>
    internal static class Tools
    {
        static dynamic App { get { return Connect.App; } }

        public static object Run(string name, Dictionary<string, object> a)
        {
            if (Connect.Host == "word") return WD.Run(name, a);
            if (Connect.Host == "excel")
                switch (name)
                {
                    case "list_workbooks": return Books.List(a);
                    case "get_workbook_overview": return Books.Overview(Json.Str(a, "workbook"));
                    case "read_range": return ReadRange(a);
                    case "combine_workbooks": return Books.Combine(a);
                }
            throw new Exception("unknown tool " + name);
        }

        // The values of "address", else of the used range, on a reference workbook's sheet when
        // "workbook" is given, else on the active workbook's "sheet" or its active sheet.
        static object ReadRange(Dictionary<string, object> a)
        {
            dynamic sheet;
            if (Json.Has(a, "workbook")) sheet = Books.SourceSheet(a);
            else if (Json.Has(a, "sheet")) sheet = App.ActiveWorkbook.Worksheets[Json.Str(a, "sheet")];
            else sheet = App.ActiveSheet;
            string address = Json.Str(a, "address");
            dynamic range = string.IsNullOrEmpty(address) ? sheet.UsedRange : sheet.Range[address];
            object v = range.Value2;
            var rows = new List<object>();
            var grid = v as object[,];
            if (grid == null) rows.Add(new List<object> { v });
            else
                for (int r = grid.GetLowerBound(0); r <= grid.GetUpperBound(0); r++)
                {
                    var row = new List<object>();
                    for (int c = grid.GetLowerBound(1); c <= grid.GetUpperBound(1); c++) row.Add(grid[r, c]);
                    rows.Add(row);
                }
            return new Dictionary<string, object>
            {
                { "sheet", (string)sheet.Name },
                { "address", ((string)range.Address).Replace("$", "") },
                { "values", rows }
            };
        }

        /// <summary>Office's colour number, red + green·256 + blue·65536, of "#RRGGBB" or a colour name.</summary>
        public static int Color(string text)
        {
            string t = (text ?? "").Trim();
            int rgb;
            if (t.StartsWith("#") && t.Length == 7 && int.TryParse(t.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                return (rgb >> 16 & 0xFF) + (rgb >> 8 & 0xFF) * 256 + (rgb & 0xFF) * 65536;
            System.Drawing.Color c = System.Drawing.Color.FromName(t.Replace(" ", ""));
            return c.R + c.G * 256 + c.B * 65536;
        }
    }
}
