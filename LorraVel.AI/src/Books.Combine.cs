/*
 * Combines several workbooks into the active workbook, and creates a new workbook first when none
 * is active. The file list from FilesFrom is handled one workbook at a time. Each workbook comes
 * from Find, and then either its sheets are copied in after the last sheet, or its used range is
 * appended to a single target sheet under a header row that grows as new column names appear.
 * Failures are caught per file and reported, so one bad workbook does not stop the rest.
 * Afterwards external links are broken, the stacked table's header is styled and its top row
 * frozen, and a summary dictionary is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace LorraVel.AI
{
    /// <summary>
    /// Books.Combine - gather workbooks into the active workbook. Give a folder
    /// or file paths.
    ///   SHEETS mode: copy every visible sheet (or the named one) of each workbook.
    ///   STACK  mode: make one table - columns from headers, a leading
    ///   'Source file' column, one data sheet with a bold header and a frozen top row.
    /// </summary>
    internal static partial class Books
    {
        public static object Combine(Dictionary<string, object> a)
        {
            var book = App.ActiveWorkbook;
            if (book == null) book = App.Workbooks.Add();
            List<string> files = FilesFrom(a, book);
            if (files.Count == 0) throw new Exception("no workbooks to combine: give files (full paths) or a folder");
            if (files.Count > Docs.MaxWorkbooks) throw new Exception(files.Count + " workbooks is too many at once: " +
                                                       "combine at most 300 per step (use pattern or a smaller folder)");
            // Any mode other than "stack" falls through to the sheet-copying branch.
            var mode = (Json.Str(a, "mode") ?? "sheets").ToLowerInvariant();
            var only = Json.Str(a, "sheet");
            var done = new List<object>();
            var errs = new List<object>();
            bool screenUpdating = true;
            // The user's screen-updating state is read once, turned off for each file, and
            // restored in finally after every file.
            try { screenUpdating = (bool)App.ScreenUpdating; } catch { }
            dynamic target = null;
            int row = 1;
            List<string> columns = null;
            // header_rows defaults to 1 and is clamped to at least 0; the last of those rows
            // supplies the column names.
            int headerRows = Math.Max(0, Json.Int(a, "header_rows", 1));
            // The 'Source file' column is on unless source_column is present and false.
            bool srcCol = !Json.Has(a, "source_column") || Json.Bool(a, "source_column");
            if (mode == "stack")
            {
                var tname = Json.Str(a, "target_sheet") ?? "Combined";
                try
                {
                    // Indexing a missing sheet throws, so the catch adds a new sheet after the
                    // last one; an existing sheet is reused with its cells cleared.
                    target = book.Worksheets[tname];
                    target.Cells.Clear();
                }
                catch
                {
                    target = book.Worksheets.Add(Type.Missing, book.Worksheets[book.Worksheets.Count]);
                    target.Name = SafeSheetName(tname, book);
                }
            }
            int fi = 0;
            foreach (var path in files)
            {
                fi++;
                try { App.StatusBar = "LorraVel AI: combining " + fi + " of " + files.Count + " · " + Path.GetFileName(path); } catch { }
                dynamic wb = null;
                bool cached = false;
                try
                {
                    App.ScreenUpdating = false;
                    wb = Find(path);
                    // A workbook still listed in opened after Find is closed without saving and
                    // removed from that list in finally.
                    cached = opened.ContainsKey(path);
                    var stem = Path.GetFileNameWithoutExtension(path);
                    if (mode == "stack")
                    {
                        var sheet = SheetOf(wb, only);
                        var vals = sheet.UsedRange.Value2;
                        if (!(vals is object[,]) )
                        {
                            var g = new object[1, 1]; g[0, 0] = vals; vals = g;
                        }
                        var table = (object[,])vals;
                        int firstRow = table.GetLowerBound(0), lastRow = table.GetUpperBound(0);
                        int firstColumn = table.GetLowerBound(1), lastColumn = table.GetUpperBound(1);
                        var mine = new List<string>();
                        // With header_rows 2 and firstRow 1, names come from row 2 and data starts
                        // at row 3; if the sheet is shorter than that, columns are named "Column
                        // 1", "Column 2" and so on.
                        for (int c = firstColumn; c <= lastColumn; c++)
                            mine.Add(headerRows > 0 && firstRow + headerRows - 1 <= lastRow
                                     ? Convert.ToString(table[firstRow + headerRows - 1, c]).Trim()
                                     : ("Column " + (c - firstColumn + 1)));
                        // columns stays null until the first file, so the header row is written to
                        // row 1 exactly once and row then points at row 2.
                        if (columns == null)
                        {
                            // first file defines the unified columns
                            columns = new List<string>(mine);
                            var heads0 = new List<object>();
                            if (srcCol) heads0.Add("Source file");
                            heads0.AddRange(columns.Cast<object>());
                            WriteRow(target, row++, heads0);
                        }
                        // map each header onto an existing column, or add it
                        var map = new int[mine.Count];
                        for (int i = 0; i < mine.Count; i++)
                        {
                            // Exact, case-sensitive match; duplicate names map to the same column,
                            // so the later cell in a row overwrites the earlier one.
                            int h = columns.FindIndex(k => k == mine[i]);
                            if (h < 0)
                            {
                                // A new blank header becomes "Column N", where N is its position;
                                // blanks already kept from the first file are matched instead.
                                columns.Add(mine[i].Length > 0 ? mine[i] : ("Column " + (columns.Count + 1)));
                                h = columns.Count - 1;
                                // The header is extended in row 1 in place, and rows from earlier
                                // files simply stay empty in the new column.
                                target.Cells[1, 1 + h + (srcCol ? 1 : 0)].Value2 = columns[h];
                            }
                            map[i] = h;
                        }
                        // Width is recomputed per file because columns may have grown during the
                        // mapping above.
                        int w = columns.Count + (srcCol ? 1 : 0);
                        int rows = 0;
                        var block = new List<object[]>();
                        for (int rr = firstRow + headerRows; rr <= lastRow; rr++)
                        {
                            var outRow = new object[w];
                            bool any = false;
                            if (srcCol) outRow[0] = stem;
                            for (int cc = firstColumn; cc <= lastColumn; cc++)
                            {
                                var cell = table[rr, cc];
                                if (cell != null && Convert.ToString(cell).Trim().Length > 0) any = true;
                                outRow[map[cc - firstColumn] + (srcCol ? 1 : 0)] = cell;
                            }
                            // Rows whose cells are all null or whitespace are dropped and not
                            // counted.
                            if (any) block.Add(outRow);
                        }
                        if (block.Count > 0)
                        {
                            // one bulk write per file
                            var grid = new object[block.Count, w];
                            for (int bi = 0; bi < block.Count; bi++)
                                for (int bj = 0; bj < w; bj++)
                                    grid[bi, bj] = bj < block[bi].Length ? block[bi][bj] : null;
                            target.Range[target.Cells[row, 1],
                                         target.Cells[row + block.Count - 1, w]].Value2 = grid;
                            row += block.Count;
                            rows = block.Count;
                        }
                        done.Add(new Dictionary<string, object> { { "file", Path.GetFileName(path) },
                                                                  { "sheet", (string)sheet.Name }, { "rows", rows } });
                    }
                    else
                    {
                        var names = new List<object>();
                        var sheets = new List<object>();
                        // A named sheet copies just that one; otherwise only sheets whose Visible
                        // equals -1 are taken.
                        if (!string.IsNullOrEmpty(only)) sheets.Add(SheetOf(wb, only));
                        else foreach (var ws in wb.Worksheets) if ((int)ws.Visible == -1) sheets.Add(ws);
                        foreach (dynamic ws in sheets)
                        {
                            // The limit is checked before each copy; the exception lands in the
                            // per-file catch, so sheets already copied from this file remain.
                            if ((int)book.Worksheets.Count >= 1000)
                                throw new Exception("the combined workbook already has 1000 sheets");
                            // Copying after the current last sheet makes the copy the new last
                            // sheet, which the next line relies on.
                            ws.Copy(Type.Missing, book.Worksheets[book.Worksheets.Count]);
                            var copied = book.Worksheets[book.Worksheets.Count];
                            // A single sheet takes the file's stem as its name; with several, the
                            // sheet name is appended, as in "Sales-Q1".
                            var nm = sheets.Count == 1 ? stem : (stem + "-" + (string)ws.Name);
                            string safe = SafeSheetName(nm, book);
                            copied.Name = safe;
                            names.Add(safe);
                        }
                        done.Add(new Dictionary<string, object> { { "file", Path.GetFileName(path) },
                                                                  { "sheets", names } });
                    }
                }
                catch (Exception e)
                {
                    // Errors are recorded by file name and the loop moves on to the next file.
                    errs.Add(new Dictionary<string, object> { { "file", Path.GetFileName(path) }, { "error", e.Message } });
                }
                finally
                {
                    if (wb != null && cached) { try { wb.Close(false); } catch { } opened.Remove(path); }
                    try { book.Activate(); } catch { }
                    App.ScreenUpdating = screenUpdating;
                    if (Settings.Live)
                    {
                        try
                        {
                            // live mode: bring the combined result to the front
                            (mode == "stack" ? target : book.Worksheets[book.Worksheets.Count]).Activate();
                            Thread.Sleep(60);
                        }
                        catch { }
                    }
                }
            }
            // Setting StatusBar to false hands the status bar back to the application.
            try { App.StatusBar = false; } catch { }
            int broken = 0;
            try
            {
                object links = book.LinkSources(1);
                // Each link source is broken one by one; the count grows only when BreakLink
                // succeeds, and a non-array result means there are no links.
                if (links is Array) foreach (object p in (Array)links) { try { book.BreakLink((string)p, 1); broken++; } catch { } }
            }
            catch { }
            if (mode == "stack" && target != null)
            {
                try
                {
                    // The header spans the final column count plus the source column, or just A1
                    // when no file was read.
                    var hdr = target.Range[target.Cells[1, 1], target.Cells[1, columns == null ? 1 : columns.Count + (srcCol ? 1 : 0)]];
                    hdr.Font.Bold = true; hdr.Interior.Color = 4467231;
                    hdr.Font.Color = 16777215;
                    target.UsedRange.Columns.AutoFit();
                    target.Activate();
                    // FreezePanes acts on the active window, so the target is activated first;
                    // clearing any old freeze and selecting A2 freezes only row 1.
                    App.ActiveWindow.FreezePanes = false;
                    target.Range["A2"].Select();
                    App.ActiveWindow.FreezePanes = true;
                }
                catch { }
            }
            var result = new Dictionary<string, object>
            {
                { "mode", mode },
                { "workbooks_done", done.Count },
                { "errors", errs },
                { "links_turned_to_values", broken }
            };
            if (mode == "stack")
            {
                result["sheet"] = target == null ? "" : (string)target.Name;
                // Row 1 holds the header and row points at the next free row, so 1 header plus 10
                // data rows leaves row at 12 and reports 10; no header at all reports 0.
                result["rows"] = Math.Max(0, row - 2);
                result["columns"] = columns == null ? new List<string>() : columns;
            }
            // Past 60 entries the list is cut, so 75 files report 60 entries plus "… 15 more".
            result["per_workbook"] = done.Count <= 60 ? done : (done.Take(60).Concat(new object[] { "… " + (done.Count - 60) + " more" }).ToList());
            return result;
        }
    }
}
