/*
 * Resolves a caller's workbook name or path to a live Excel workbook object. It looks first among
 * workbooks already open in the application, then among those this class opened earlier, and last
 * opens the file from disk read-only. Files it opens itself are kept in the shared opened
 * dictionary so later lookups reuse them; CloseSource leaves those open and CloseOpened closes
 * them all without saving.
 */
using System;
using System.IO;

namespace LorraVel.AI
{
    static partial class Books
    {
        static dynamic App { get { return Connect.App; } }

        static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        public static object Find(string which)
        {
            if (string.IsNullOrEmpty(which))
                throw new Exception("say which workbook (its name or full path)");
            foreach (dynamic wb in App.Workbooks)
            {
                string full = (string)wb.FullName;
                string name = (string)wb.Name;
                // Matches the full path, the file name, or the name without extension, ignoring
                // case and surrounding spaces; for example "Sales" matches "Sales.xlsx".
                if (Same(full, which) || Same(name, which) ||
                    Same(Path.GetFileNameWithoutExtension(name), which))
                    return wb;
            }
            object cached;
            // Keyed by the exact string passed in, so only the same spelling finds this entry.
            if (opened.TryGetValue(which, out cached))
                return cached;
            if (!File.Exists(which))
                throw new Exception("workbook not found: '" + which +
                    "'. Use list_workbooks to see the files and their full paths.");
            object wbk = OpenReadOnly(which);
            opened[which] = wbk;
            return wbk;
        }

        // Opens read-only, so no change is ever saved to the workbook,
        // and hides its window so opening one is never visible.
        static object OpenReadOnly(string path)
        {
            dynamic app = App;
            dynamic active = app.ActiveWorkbook;
            bool alerts = true;
            // Alerts are turned off for the Open call and restored in finally; if reading the
            // setting fails, true is restored.
            try { alerts = (bool)app.DisplayAlerts; app.DisplayAlerts = false; } catch { }
            try
            {
                dynamic wbk = app.Workbooks.Open(path, 0, true, Type.Missing, "", "",
                    true, Type.Missing, Type.Missing, false, false, Type.Missing, false);
                try { wbk.Windows[1].Visible = false; } catch { }
                return wbk;
            }
            catch (Exception e)
            {
                // Keeps only the first line of the underlying message.
                throw new Exception(Path.GetFileName(path) + " could not be opened (" +
                    e.Message.Split('\n')[0] + ")");
            }
            finally
            {
                try { app.DisplayAlerts = alerts; } catch { }
                // Reactivates the workbook that was active before, since opening one makes it
                // active.
                try { if (active != null) active.Activate(); } catch { }
            }
        }

        // Closes a workbook without saving, unless Books.Find keeps it open.
        // CloseOpened closes those kept by Books.Find at the end.
        static void CloseSource(dynamic wb, string path)
        {
            if (opened.ContainsKey(path))
                return;
            try { wb.Close(false); } catch { }
        }

        public static void CloseOpened()
        {
            foreach (dynamic wb in opened.Values)
                try { wb.Close(false); } catch { }
            // Clearing stops later Find calls from returning closed workbooks, so they reopen the
            // file instead.
            opened.Clear();
        }
    }
}
