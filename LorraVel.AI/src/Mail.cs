/*
 * Finds the mail the user is working on in Outlook, turns it into a dictionary of text fields, and
 * writes drafts into replies or new messages, all through late-bound calls on the shared
 * Connect.App object. Current picks the message and Describe flattens it. Reply creates the reply,
 * PutOnTop puts the draft above its existing content, and then the reply is shown. New opens a
 * fresh message holding the draft.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace LorraVel.AI {
    internal static class Mail {
        private static dynamic App { get { return Connect.App; } }

        // Active compose window (reply in place) if any, else the selected message.
        public static object Current(out bool compose) {
            // compose stays false unless an unsent mail from the inspector is returned; errors in
            // either lookup are swallowed so the next source is tried, and null means neither gave
            // a mail item.
            compose = false;
            try {
                dynamic ins = App.ActiveInspector(); // Microsoft.Office.Interop.Outlook.Inspector
                if (ins != null) {
                    dynamic item = ins.CurrentItem;
                    if ((int)item.Class == 43 /*olMail*/) { compose = !(bool)item.Sent; return item; }
                }
            } catch { }
            try {
                dynamic sel = App.ActiveExplorer().Selection;
                if ((int)sel.Count > 0) {
                    // Selection is indexed from 1, so this is the first selected item.
                    dynamic item = sel[1];
                    if ((int)item.Class == 43) return item;
                }
            } catch { }
            return null;
        }

        public static Dictionary<string, object> Describe(dynamic m) {
            // S maps a throwing getter or a null value to an empty string, so one unreadable field
            // never fails the whole description.
            Func<Func<object>, string> S = f => { try { return Convert.ToString(f()) ?? ""; } catch { return ""; } };
            string body = S(() => m.Body);
            if (body.Length > 24000) body = body.Substring(0, 24000);
            var atts = new List<object>();
            // If enumeration throws partway, the names gathered so far are kept.
            try { foreach (dynamic a in m.Attachments) atts.Add((string)a.FileName); } catch { }
            return new Dictionary<string, object> {
                { "from",  S(() => m.SenderName) + " <" + S(() => m.SenderEmailAddress) + ">" },
                { "to",    S(() => m.To) },
                { "cc",    S(() => m.CC) },
                { "date",  S(() => m.ReceivedTime) },
                { "subject", S(() => m.Subject) },
                { "body",  body },
                { "attachments", atts }
            };
        }

        private static string Html(string text) {
            // CRLF is collapsed first so each line break becomes exactly one <br>.
            return WebUtility.HtmlEncode(text ?? "").Replace("\r\n", "\n").Replace("\n", "<br>");
        }

        // Reply / Reply All — keeps the thread, recipients and sender account.
        public static void Reply(dynamic m, string kind, string draft) {
            dynamic r = kind == "reply_all" ? m.ReplyAll() : m.Reply();
            PutOnTop(r, draft);
            r.Display();
        }

        // Splice the draft above the (already preserved) existing quoted content.
        public static void PutOnTop(dynamic item, string draft) {
            if ((int)item.BodyFormat == 2 /*olFormatHTML*/) {
                string h = (string)item.HTMLBody ?? "";
                int bi = h.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                // gt marks the end of the opening body tag: for "<html><body class=x>hi", the div
                // goes right after "class=x>"; with no body tag, it is prepended.
                int gt = bi >= 0 ? h.IndexOf('>', bi) : -1;
                string ins = "<div style=\"font-family:Calibri,Arial,sans-serif;font-size:11pt\">" + Html(draft) + "</div><br>";
                item.HTMLBody = gt >= 0 ? h.Substring(0, gt + 1) + ins + h.Substring(gt + 1) : ins + h;
            } else {
                // Non-HTML formats get the draft, a blank line, then the old body.
                item.Body = draft + "\r\n\r\n" + (string)item.Body;
            }
        }

        public static void New(string subject, string draft) {
            dynamic m = App.CreateItem(0);
            if (!string.IsNullOrEmpty(subject)) m.Subject = subject;
            m.Body = draft;
            m.Display();
        }
    }
}
