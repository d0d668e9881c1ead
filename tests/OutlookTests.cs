/*
 * Runs the Mail helpers against the Outlook application object that the add-in's Connect receives
 * through OnConnection. The constructor writes two multipart messages and loads them as mail items
 * before connecting, so every test has a plain-text message and an HTML message. Each test selects
 * an item or opens a draft, calls one Mail method, then reads back the item or the active
 * inspector's current item. Dispose closes every compose window left open, so a draft from one
 * test never becomes the current item in the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorraVel.AI;
using Xunit;
using Outlook = Office.Outlook;

namespace Tests
{
    /// <summary>Mail.cs with the stand-in Outlook handed to OnConnection.</summary>
    public class OutlookTests : IDisposable
    {
        readonly Outlook.Application app = new Outlook.Application();
        readonly string dir = Files.Dir();
        /// <summary>
        /// Both come from files written by Eml, so they share headers and one PDF attachment and
        /// differ only in subject and body type.
        /// </summary>
        readonly Outlook.MailItem plain, html;

        public OutlookTests()
        {
            plain = app.Load(Eml("plain.eml", "Re: Tender 12", "text/plain", "Please send the rates.\r\nThanks"));
            html = app.Load(Eml("html.eml", "Tender 12", "text/html", "<html><body style=\"margin:0\"><p>Rates &amp; totals</p></body></html>"));
            Array custom = new object[0];
            // The messages are loaded first, so the add-in connects to an application that already
            // holds them; the custom array is empty and is passed by ref as the signature
            // requires.
            new Connect().OnConnection(app, 0, new Office.AddIn(), ref custom);
        }

        /// <summary>
        /// ToList copies the forms first, because closing a form changes Application.OpenForms
        /// while it would still be enumerated.
        /// </summary>
        public void Dispose() { foreach (var f in Application.OpenForms.OfType<Outlook.ComposeWindow>().ToList()) f.Close(); }

        /// <summary>
        /// Builds a MIME message with a fixed sender, two To recipients, one Cc and a base64 part
        /// named boq.pdf, fills in the given subject, body type and body, and returns the path for
        /// app.Load.
        /// </summary>
        string Eml(string name, string subject, string type, string body)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "From: Ann Site <ann@site.example>\r\nTo: me@qs.example, bob@qs.example\r\nCc: cc@qs.example\r\nDate: Mon, 7 Dec 2026 09:30:00 +0000\r\nSubject: " + subject
                + "\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: " + type + "; charset=utf-8\r\n\r\n" + body
                + "\r\n--b\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"boq.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\nJVBERg==\r\n--b--\r\n");
            return path;
        }

        [Fact]
        public void CurrentIsTheComposeWindowElseTheSelection()
        {
            bool compose;
            // With nothing selected and no draft open, Current returns null.
            Assert.Null(Mail.Current(out compose));
            app.Select(html);
            Assert.Same(html, Mail.Current(out compose));
            Assert.False(compose);
            // A displayed draft takes priority over the selection, and compose becomes true.
            var draft = app.CreateItem(0);
            draft.Display();
            Assert.Same(draft, Mail.Current(out compose));
            Assert.True(compose);
        }

        [Fact]
        public void Describe()
        {
            var d = Mail.Describe(plain);
            Assert.Equal("Ann Site <ann@site.example>", d["from"]);
            // Several recipients are joined with a semicolon and a space.
            Assert.Equal("me@qs.example; bob@qs.example", d["to"]);
            Assert.Equal("cc@qs.example", d["cc"]);
            Assert.Equal("Re: Tender 12", d["subject"]);
            Assert.Equal("Please send the rates.\r\nThanks", d["body"]);
            Assert.Equal(new object[] { "boq.pdf" }, (System.Collections.Generic.List<object>)d["attachments"]);
            var draft = app.CreateItem(0);
            draft.Body = new string('x', 30000);
            // A 30000-character body is cut to 24000 characters in the description.
            Assert.Equal(24000, ((string)Mail.Describe(draft)["body"]).Length);
        }

        [Fact]
        public void PutOnTop()
        {
            var item = app.CreateItem(0);
            // With format 2 the text goes just inside the existing body tag, keeping its
            // attributes, as an escaped div whose line breaks become br, followed by one br.
            item.BodyFormat = 2;
            item.HTMLBody = "<html><body lang=\"en\" style=\"x\"><p>old</p></body></html>";
            Mail.PutOnTop(item, "Dear Ann,\r\nRates < 5 & more");
            Assert.Equal("<html><body lang=\"en\" style=\"x\"><div style=\"font-family:Calibri,Arial,sans-serif;font-size:11pt\">Dear Ann,<br>Rates &lt; 5 &amp; more</div><br><p>old</p></body></html>", item.HTMLBody);
            // Without a body tag, the div is placed at the very start of the HTML.
            item.HTMLBody = "<p>old</p>";
            Mail.PutOnTop(item, "Hi");
            Assert.Equal("<div style=\"font-family:Calibri,Arial,sans-serif;font-size:11pt\">Hi</div><br><p>old</p>", item.HTMLBody);
            var text = app.CreateItem(0);
            text.Body = "old";
            // A plain-text item gets the new text and a blank line before the old body.
            Mail.PutOnTop(text, "Hi");
            Assert.Equal("Hi\r\n\r\nold", text.Body);
        }

        [Fact]
        public void ReplyAndReplyAll()
        {
            Mail.Reply(html, "reply", "Thanks Ann");
            // Reply leaves an unsent draft in the active inspector, and the HTML original follows
            // the new text.
            var reply = app.ActiveInspector().CurrentItem;
            Assert.Equal("ann@site.example", reply.To);
            Assert.Equal("RE: Tender 12", reply.Subject);
            Assert.False(reply.Sent);
            Assert.Matches("^<html><body><div style=\"[^\"]*\">Thanks Ann</div><br>.*<p>Rates &amp; totals</p>", reply.HTMLBody);

            Mail.Reply(plain, "reply_all", "Noted");
            var all = app.ActiveInspector().CurrentItem;
            // Reply all puts the sender first, then the original To recipients, and carries Cc
            // over unchanged.
            Assert.Equal("ann@site.example; me@qs.example; bob@qs.example", all.To);
            Assert.Equal("cc@qs.example", all.CC);
            // For the plain message, the quoted original follows a separator line and the sender
            // header, and it ends with the original body.
            Assert.StartsWith("Noted\r\n\r\n\r\n\r\n-----Original Message-----\r\nFrom: Ann Site <ann@site.example>", all.Body);
            Assert.EndsWith("Please send the rates.\r\nThanks", all.Body);
        }

        [Fact]
        public void NewEmail()
        {
            Mail.New("Rates for Tender 12", "Please find our rates.");
            var m = app.ActiveInspector().CurrentItem;
            Assert.Equal("Rates for Tender 12", m.Subject);
            Assert.Equal("Please find our rates.", m.Body);
        }
    }
}
