/*
 * Shares, across the partial class, spreadsheet and CSV file patterns, a helper that writes one
 * list of values across a worksheet row, and a case-insensitive lookup table.
 */
using System;
using System.Collections.Generic;
namespace LorraVel.AI {
 static partial class Books {
 static readonly string[] Patterns = { "*.xlsx", "*.xlsm", "*.xls", "*.xlsb", "*.csv" };
 static void WriteRow(dynamic ws, int row, List<object> values) {
         // A 1-by-n array set through Value2 fills columns 1 to n in a single assignment.
         object[,] arr = new object[1, values.Count];
         for (int i = 0; i < values.Count; i++) arr[0, i] = values[i];
         ws.Range[ws.Cells[row, 1], ws.Cells[row, values.Count]].Value2 = arr;
 }
 /// <summary>
 /// Keys compare ignoring case, so "A.xlsx" and "a.xlsx" map to one entry.
 /// </summary>
 static readonly Dictionary<string, object> opened = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
 }
}
