// Stand-in for Microsoft Office's Outlook: the list of loaded messages and the selected one, which
// is the explorer's selection.
using System.Linq;
using System.Windows.Forms;

namespace Office
{
    public class MailView : SplitContainer
    {
        public MailView(Outlook.Application app)
        {
            Orientation = Orientation.Horizontal;
            var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            var shown = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            foreach (var m in app.Messages) list.Items.Add(m.SenderName + "  ·  " + m.Subject + "  ·  " + m.ReceivedTime.ToString("g"));
            // Only one message can be selected in this list, unlike Outlook's explorer, which lets
            // the user select several at once.
            list.SelectedIndexChanged += (s, e) =>
            {
                if (list.SelectedIndex < 0) { app.Select(); shown.Text = ""; return; }
                var m = app.Messages[list.SelectedIndex];
                app.Select(m);
                shown.Text = "From: " + m.SenderName + " <" + m.SenderEmailAddress + ">\r\nTo: " + m.To + "\r\nCc: " + m.CC + "\r\nSubject: " + m.Subject
                    + (m.Attachments.Count > 0 ? "\r\nAttachments: " + string.Join(", ", m.Attachments.Select(a => a.FileName)) : "") + "\r\n\r\n" + m.Body;
            };
            Panel1.Controls.Add(list);
            Panel2.Controls.Add(shown);
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
    }
}
