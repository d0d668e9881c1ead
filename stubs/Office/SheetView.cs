// Stand-in for Microsoft Office's Excel: a plain view of the active sheet of the active workbook,
// shown again whenever the stand-in Excel changes.
using System;
using System.Linq;
using System.Windows.Forms;

namespace Office
{
    public class SheetView : DataGridView
    {
        readonly Excel.Application app;
        int shown = -1;

        public SheetView(Excel.Application app)
        {
            this.app = app;
            ReadOnly = true;
            AllowUserToAddRows = false;
            RowHeadersWidth = 60;
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) => { if (app.Changes != shown) Fill(); };
            timer.Start();
        }

        void Fill()
        {
            shown = app.Changes;
            Rows.Clear();
            Columns.Clear();
            var ws = app.ActiveSheet;
            var form = FindForm();
            if (form != null && app.ActiveWorkbook != null) form.Text = app.ActiveWorkbook.Name + " - " + (ws == null ? "" : ws.Name) + " - Microsoft Excel (stand-in)";
            if (ws == null) return;
            var used = ws.UsedRange;
            // At most 500 rows and 60 columns are shown, far fewer than Excel's grid offers.
            int rows = Math.Min(used.Rows.Count + used.R1 - 1, 500), cols = Math.Min(used.Columns.Count + used.C1 - 1, 60);
            for (int c = 1; c <= cols; c++) Columns.Add(Excel.Range.Column(c), Excel.Range.Column(c));
            for (int r = 1; r <= rows; r++)
            {
                int i = Rows.Add(Enumerable.Range(1, cols).Select(c => ws.Range[Excel.Range.Column(c) + r].Value2).ToArray());
                Rows[i].HeaderCell.Value = r.ToString();
            }
        }
    }
}
