// Stand-in for Microsoft Office's Word: a plain view of the active document, a line for each
// paragraph with its style, shown again whenever the stand-in Word changes.
using System.Windows.Forms;

namespace Office
{
    public class DocumentView : ListBox
    {
        readonly Word.Application app;
        int shown = -1;

        public DocumentView(Word.Application app)
        {
            this.app = app;
            IntegralHeight = false;
            HorizontalScrollbar = true;
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) => { if (app.Changes != shown) Fill(); };
            timer.Start();
        }

        void Fill()
        {
            shown = app.Changes;
            Items.Clear();
            var doc = app.Documents.Count == 0 ? null : app.ActiveDocument;
            var form = FindForm();
            if (form != null) form.Text = (doc == null ? "" : doc.Name + " - ") + "Microsoft Word (stand-in)";
            if (doc == null) return;
            foreach (Word.Paragraph p in doc.Paragraphs)
                Items.Add("[" + p.Style.NameLocal + "]  " + p.Range.Text.TrimEnd('\r', '\a').Replace("\f", "<page break>"));
            foreach (var s in doc.Sections)
                if (s.Headers[1].Range.Text != null || s.Footers[1].Range.Text != null)
                    Items.Add("Header: " + s.Headers[1].Range.Text + "   Footer: " + s.Footers[1].Range.Text);
            if (doc.Comments.Count > 0) Items.Add(doc.Comments.Count + " comment(s)");
        }
    }
}
