// Stand-in for Microsoft Office's Outlook: the stand-in Office host's application object, with
// only the members that the LorraVel AI add-in calls. Its messages are read from .eml files with
// MimeKit; replies and new emails are unsent items that open in a compose window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MimeKit;

namespace Office.Outlook
{
    public class Application
    {
        internal readonly List<MailItem> Messages = new List<MailItem>();
        internal readonly Selection Selected = new Selection();
        internal Inspector Open;

        public string Name { get { return "Outlook"; } }
        public long Hwnd { get; set; }
        public NameSpace Session { get; private set; }

        public Application() { Session = new NameSpace(this); }

        /// <summary>Loads a message from an .eml file.</summary>
        public MailItem Load(string path)
        {
            // Entry IDs here are short numbered strings given in load order, not the long
            // hexadecimal IDs that Outlook's store assigns.
            var m = new MailItem(this, MimeMessage.Load(path), "EID" + (Messages.Count + 1).ToString("D6"));
            Messages.Add(m);
            return m;
        }

        /// <summary>What the user selects in the list of messages.</summary>
        public void Select(params MailItem[] items) { Selected.Items.Clear(); Selected.Items.AddRange(items); }

        /// <summary>The open compose window, or null.</summary>
        public Inspector ActiveInspector() { return Open; }
        public Explorer ActiveExplorer() { return new Explorer(Selected); }

        /// <summary>0: a new, unsent email.</summary>
        public MailItem CreateItem(int type) { return new MailItem(this); }
    }

    public class NameSpace
    {
        readonly Application app;
        internal NameSpace(Application app) { this.app = app; }
        public MailItem GetItemFromID(string id)
        {
            var m = app.Messages.FirstOrDefault(x => x.EntryID == id);
            if (m == null) throw new System.Runtime.InteropServices.COMException("The operation failed. An object could not be found.", unchecked((int)0x8004010F));
            return m;
        }
    }

    public class Explorer
    {
        internal Explorer(Selection s) { Selection = s; }
        public Selection Selection { get; private set; }
    }

    /// <summary>The messages selected in the list; [1] is the first.</summary>
    public class Selection
    {
        internal readonly List<MailItem> Items = new List<MailItem>();
        public int Count { get { return Items.Count; } }
        public MailItem this[int i] { get { return Items[i - 1]; } }
    }

    public class Inspector
    {
        internal Inspector(MailItem item) { CurrentItem = item; }
        public MailItem CurrentItem { get; private set; }
    }

    public class Attachment
    {
        internal Attachment(string name) { FileName = name; }
        public string FileName { get; private set; }
    }

    public class MailItem
    {
        readonly Application app;

        internal MailItem(Application app) { this.app = app; BodyFormat = 1; Body = ""; Attachments = new List<Attachment>(); }

        internal MailItem(Application app, MimeMessage m, string id) : this(app)
        {
            Sent = true;
            EntryID = id;
            var from = m.From.Mailboxes.FirstOrDefault();
            SenderName = from == null ? "" : from.Name ?? from.Address;
            SenderEmailAddress = from == null ? "" : from.Address;
            To = string.Join("; ", m.To.Mailboxes.Select(x => x.Address));
            CC = string.Join("; ", m.Cc.Mailboxes.Select(x => x.Address));
            ReceivedTime = m.Date.LocalDateTime;
            Subject = m.Subject ?? "";
            Body = Regex.Replace(m.TextBody ?? Regex.Replace(m.HtmlBody ?? "", "<[^>]+>", ""), "\r?\n", "\r\n");
            if (m.HtmlBody != null) { BodyFormat = 2; HTMLBody = m.HtmlBody; }
            Attachments = m.Attachments.Select(a => new Attachment(a.ContentDisposition?.FileName ?? a.ContentType.Name)).ToList();
        }

        /// <summary>43: a mail item.</summary>
        public int Class { get { return 43; } }
        public bool Sent { get; private set; }
        public string EntryID { get; private set; }
        public string SenderName { get; private set; }
        public string SenderEmailAddress { get; private set; }
        public string To { get; set; }
        public string CC { get; set; }
        public DateTime ReceivedTime { get; private set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        /// <summary>1 plain text, 2 HTML.</summary>
        public int BodyFormat { get; set; }
        public List<Attachment> Attachments { get; private set; }

        public MailItem Reply() { return Answer(SenderEmailAddress, ""); }
        /// <summary>
        /// Every original To address is kept, whereas Outlook's reply-all leaves out the current
        /// user's own address.
        /// </summary>
        public MailItem ReplyAll() { return Answer(string.Join("; ", new[] { SenderEmailAddress, To }.Where(x => !string.IsNullOrEmpty(x))), CC); }

        // An unsent reply with the original quoted below.
        MailItem Answer(string to, string cc)
        {
            // "RE: " is always prefixed, so answering a reply gives "RE: RE: …", where Outlook
            // does not repeat the prefix.
            var r = new MailItem(app) { To = to, CC = cc, Subject = "RE: " + Subject, BodyFormat = BodyFormat };
            string head = "From: " + SenderName + " <" + SenderEmailAddress + ">\r\nSent: " + ReceivedTime.ToString("f") + "\r\nTo: " + To + "\r\nSubject: " + Subject;
            r.Body = "\r\n\r\n-----Original Message-----\r\n" + head + "\r\n\r\n" + Body;
            if (BodyFormat == 2)
            {
                var inner = Regex.Match(HTMLBody ?? "", "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                r.HTMLBody = "<html><body><div><br></div><hr><div>" + System.Net.WebUtility.HtmlEncode(head).Replace("\r\n", "<br>") + "</div>"
                    + (inner.Success ? inner.Groups[1].Value : HTMLBody) + "</body></html>";
            }
            return r;
        }

        /// <summary>Opens the item in a compose window, which is then the active inspector.</summary>
        public void Display()
        {
            var inspector = new Inspector(this);
            app.Open = inspector;
            var form = new ComposeWindow(this);
            form.FormClosed += (s, e) => { if (app.Open == inspector) app.Open = null; };
            form.Show();
        }

        public Conversation GetConversation() { return new Conversation(app, this); }
    }

    public class Conversation
    {
        readonly Application app;
        readonly MailItem item;
        internal Conversation(Application app, MailItem item) { this.app = app; this.item = item; }

        internal static string Topic(string subject) { return Regex.Replace(subject ?? "", @"^\s*((re|fw|fwd)\s*:\s*)*", "", RegexOptions.IgnoreCase).Trim(); }

        /// <summary>The loaded messages with the same subject, less RE: and FW:, oldest first.</summary>
        public Table GetTable()
        {
            string topic = Topic(item.Subject);
            // The conversation is found by matching subjects among the loaded messages, while
            // Outlook groups a conversation by its conversation ID and index.
            return new Table(app.Messages.Where(m => Topic(m.Subject).Equals(topic, StringComparison.OrdinalIgnoreCase)).OrderBy(m => m.ReceivedTime).ToList());
        }
    }

    public class Table
    {
        readonly List<MailItem> rows;
        int next;
        internal Table(List<MailItem> rows) { this.rows = rows; }
        public bool EndOfTable { get { return next >= rows.Count; } }
        public Row GetNextRow() { return new Row(rows[next++]); }
    }

    public class Row
    {
        readonly MailItem item;
        internal Row(MailItem item) { this.item = item; }
        /// <summary>
        /// Only the EntryID column is answered here and any other name gives null, though Outlook's
        /// tables also carry default columns such as Subject.
        /// </summary>
        public object Item(string column) { return column == "EntryID" ? item.EntryID : null; }
    }

    /// <summary>The window of an email being written: its To, Subject and body.</summary>
    public class ComposeWindow : Form
    {
        public ComposeWindow(MailItem item)
        {
            Text = (string.IsNullOrEmpty(item.Subject) ? "Untitled" : item.Subject) + " - Message (stand-in)";
            Size = new Size(640, 480);
            var head = new Label { Dock = DockStyle.Top, Height = 44, Text = "To: " + item.To + "\nSubject: " + item.Subject };
            var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(body);
            Controls.Add(head);
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                string text = item.BodyFormat == 2 ? System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(item.HTMLBody ?? "", @"<br\s*/?>|</p>|</div>", "\r\n"), "<[^>]+>", "")) : item.Body;
                if (body.Text != text) body.Text = text;
                head.Text = "To: " + item.To + (string.IsNullOrEmpty(item.CC) ? "" : "\nCc: " + item.CC) + "\nSubject: " + item.Subject;
            };
            timer.Start();
            FormClosed += (s, e) => timer.Dispose();
        }
    }
}
