/*
 * Exercises the add-in's `Connect` object through its test entry points: ribbon XML and images per
 * host, the side panel and chat layout, reading reference documents, writing the licence key into
 * the config file, compacting conversation history, and the key dialog. Several tests change
 * static state (`Connect.Host`, `Settings`, the per-user config file), and each of them restores
 * it in `finally` or at its end so later tests start clean. `NoKey`, `OperatorConfig` and `Click`
 * are also used by the API tests, which share the same config file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using LorraVel.AI;
using Xunit;

namespace Tests
{
    public class AddInTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// `Connect`.
        /// </summary>
        readonly Connect addin = new Connect();

        /// <summary>
        /// This is the real per-user file under roaming AppData, not a temp copy; `NoKey` deletes
        /// it and `ApiTests` writes a server URL into it.
        /// </summary>
        internal static string OperatorConfig { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorraVel Operator", "config.json"); } }

        /// <summary>No licence key anywhere: neither in the registry nor in the Operator's config.</summary>
        internal static void NoKey()
        {
            Settings.Licence = "";
            if (File.Exists(OperatorConfig)) File.Delete(OperatorConfig);
        }

        /// <summary>
        /// `OnClick` is protected, so reflection raises the `Click` event directly, with no window
        /// or mouse input needed.
        /// </summary>
        internal static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }

        [Fact]
        public void RibbonPerHost()
        {
            string dir = Files.Dir();
            // `RibbonTest` returns the ribbon XML for the host named and writes the ribbon image
            // to the path given; both are checked below.
            string excel = addin.RibbonTest("excel", Path.Combine(dir, "excel.png"));
            string word = addin.RibbonTest("word", Path.Combine(dir, "word.png"));
            string outlook = addin.RibbonTest("outlook", Path.Combine(dir, "outlook.png"));
            Assert.Contains("<tab id=\"LorraVelAI\" label=\"LorraVel AI\">", excel);
            Assert.Contains("getVisible=\"GetTpVisible\"", excel);
            Assert.Contains("<tab id=\"LorraVelAI\"", word);
            // Word gets the panel's `opMain` control but not the `aqTender` group, which belongs
            // to Excel; Outlook puts its group on the built-in mail tab and has no `opMain`.
            Assert.DoesNotContain("aqTender", word);
            Assert.Contains("opMain", word);
            Assert.Contains("<tab idMso=\"TabMail\"><group id=\"aqAI\"", outlook);
            Assert.DoesNotContain("opMain", outlook);
            // Each image file must begin with the PNG signature bytes, which shows a real PNG was
            // written, not just a file.
            foreach (var host in new[] { "excel", "word", "outlook" })
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, host + ".png")).Take(4));

            // `GetCustomUI` reads the static `Connect.Host`, so the host is switched to Outlook
            // for these calls and put back in `finally`, even when an assertion throws.
            string was = Connect.Host;
            Connect.Host = "outlook";
            try
            {
                Assert.Contains("idMso=\"TabReadMessage\"", addin.GetCustomUI("Microsoft.Outlook.Mail.Read"));
                Assert.Contains("idMso=\"TabNewMailMessage\"", addin.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
                // An Outlook ribbon id without its own layout, such as the contact inspector, gets
                // `null`, meaning no custom ribbon there.
                Assert.Null(addin.GetCustomUI("Microsoft.Outlook.Contact"));
            }
            finally { Connect.Host = was; }
        }

        [Fact]
        public void PanelBuiltForEachHost()
        {
            string dir = Files.Dir();
            foreach (var host in new[] { "excel", "word", "outlook" })
            {
                string png = Path.Combine(dir, host + ".png");
                // The panel is rendered at 450×800; the size floor of 1000 bytes shows more than
                // an empty image file was written.
                Assert.Equal("ok", addin.PanelPreview(host, png, 450, 800));
                Assert.True(new FileInfo(png).Length > 1000);
            }
        }

        [Fact]
        public void ChatEndsAtTheNewestMessageAfterStandingAside()
        {
            using (var form = new Form { Size = new Size(400, 500) })
            {
                var chat = new ChatView { Dock = DockStyle.Fill };
                form.Controls.Add(chat);
                form.Show();
                // Twelve wrapping messages overflow the 500-pixel form, so the chat must scroll;
                // the six steps after them are added while the form is hidden.
                for (int i = 0; i < 12; i++) chat.Add(ChatView.Kind.Ai, "Message " + i + ", long enough to wrap onto a second line in the panel.");
                form.Hide();
                for (int i = 0; i < 6; i++) chat.Add(ChatView.Kind.Step, "•  step " + i);
                form.Show();
                Control last = chat.Controls[chat.Controls.Count - 1];
                // After showing the form again, the last control's bottom must equal both the
                // visible client height and the scrollable area's bottom. The view must sit at the
                // newest message, with no blank space below it.
                Assert.Equal(chat.ClientSize.Height, last.Bottom);
                Assert.Equal(chat.DisplayRectangle.Bottom, last.Bottom);
            }
        }

        [Fact]
        public void ChatNeedsNoHorizontalScrollBar()
        {
            using (var form = new Form { Size = new Size(400, 500) })
            {
                var chat = new ChatView { Dock = DockStyle.Fill };
                form.Controls.Add(chat);
                form.Show();
                // Ten wrapping questions force a vertical scroll bar. Widening the form then
                // checks that the new layout does not make the messages wider than the view.
                for (int i = 0; i < 10; i++) chat.Add(ChatView.Kind.User, "Question " + i + ", long enough to wrap onto a second line in the panel.");
                Assert.True(chat.VerticalScroll.Visible);
                form.Width = 500;
                Assert.False(chat.HorizontalScroll.Visible);
            }
        }

        [Fact]
        public void StartScreenFitsAgainAfterNewJob()
        {
            string was = Connect.Host;
            Connect.Host = "excel";
            try
            {
                using (var panel = new AiPanel { Size = new Size(450, 700) })
                {
                    // `home` and `ShowHome` are private, so reflection reads the field and calls
                    // the method. The start screen is shown before `StartNewJob`, and must fit the
                    // width again afterwards.
                    var home = (HomeView)typeof(AiPanel).GetField("home", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
                    panel.Show();
                    typeof(AiPanel).GetMethod("ShowHome", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { false });
                    panel.StartNewJob();
                    Assert.True(home.VerticalScroll.Visible);
                    Assert.False(home.HorizontalScroll.Visible);
                }
            }
            finally { Connect.Host = was; }
        }

        [Fact]
        public void ReferenceDocumentsRead()
        {
            string dir = Files.Dir();
            // The lines are a paragraph plus three table rows. The tables are merged into one
            // table by `Files.Docx`, and the reader flattens them to "cell | cell", so the empty
            // cell of "Sand|" comes out as "Sand | ".
            string docx = addin.DocTest(Files.Docx(Path.Combine(dir, "letter.docx"), "Dear Sir", "Item|Rate", "Sand|", "|12.5"));
            Assert.Equal("read (1k characters) | <reference_document name=\"letter.docx\">\nDear Sir\nItem | Rate\nSand | \n | 12.5\n</reference_document>", docx);
            string xlsx = Files.Xlsx(Path.Combine(dir, "prices.xlsx"), ("Prices", new[] { new object[] { "Item", "Rate" }, new object[] { "Cement", 12.5 } }), ("Notes", new[] { new object[] { "x" } }));
            // Each sheet is listed under its own header line, cells as address=value joined by
            // tabs; the number 12.5 keeps its decimal form.
            Assert.Contains("=== Sheet: Prices ===\nA1=Item\tB1=Rate\nA2=Cement\tB2=12.5\n=== Sheet: Notes ===\nA1=x", addin.DocTest(xlsx));
            File.WriteAllText(Path.Combine(dir, "spec.txt"), "Blocks: 150 mm");
            Assert.Contains("Blocks: 150 mm", addin.DocTest(Path.Combine(dir, "spec.txt")));

            var info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(addin.WorkbookInfo(xlsx));
            // The sheet "Notes" holds one cell, so its range is A1:A1. The serializer returns the
            // list as an `ArrayList`, hence the cast before comparing.
            Assert.Equal(new object[] { "Prices (A1:B2)", "Notes (A1:A1)" }, (object[])((System.Collections.ArrayList)info["sheets"]).ToArray());
        }

        [Fact]
        public void KeyWrittenIntoTheOperatorsConfig()
        {
            string dir = Files.Dir(), config = Path.Combine(dir, "config.json");
            // The temp config already holds a server URL and a theme; the key writer must add
            // `licence_key` and `mode` while keeping both of those.
            File.WriteAllText(config, "{\"server_url\":\"http://127.0.0.1:9\",\"theme\":\"dark\"}");
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(addin.KeyTest(config, "K-1"));
            Assert.Equal("K-1", d["licence_key"]);
            Assert.Equal("proxy", d["mode"]);
            Assert.Equal("http://127.0.0.1:9", d["server_url"]);
            Assert.Equal("dark", d["theme"]);

            // The real per-user config path is refused with an error string, so this test can
            // never overwrite it.
            Assert.Equal("ERROR use a test file", addin.KeyTest(OperatorConfig, "K-2"));
            File.WriteAllText(config, "{not json");
            // Text that is not JSON is returned unchanged instead of being replaced.
            Assert.Equal("{not json", addin.KeyTest(config, "K-3"));
            // For a config in a folder that does not exist yet, the written file gets a default
            // server address.
            Assert.Contains("https://www.lorravel.example", addin.KeyTest(Path.Combine(dir, "new", "config.json"), "K-4"));
        }

        /// <summary>
        /// The conversation built here has 1 + 2n messages. After the opening user message, each
        /// round i adds an assistant `tool_use` (id "t"+i, 2000-character input) at index 2i+1 and
        /// its `tool_result` (700 characters) at index 2i+2. For example, 20 rounds give 41
        /// messages.
        /// </summary>
        static string Rounds(int n)
        {
            var messages = new List<object> { new Dictionary<string, object> { { "role", "user" }, { "content", "job" } } };
            for (int i = 0; i < n; i++)
            {
                messages.Add(new Dictionary<string, object> { { "role", "assistant" }, { "content", new object[] { new Dictionary<string, object> { { "type", "tool_use" }, { "id", "t" + i }, { "input", new Dictionary<string, object> { { "data", new string('i', 2000) } } } } } } });
                messages.Add(new Dictionary<string, object> { { "role", "user" }, { "content", new object[] { new Dictionary<string, object> { { "type", "tool_result" }, { "tool_use_id", "t" + i }, { "content", new string('r', 700) } } } } });
            }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "messages", messages } });
        }

        [Fact]
        public void CompactShortensOnlyOldLongResults()
        {
            var js = new JavaScriptSerializer();
            var whole = js.Deserialize<Dictionary<string, object>>(addin.CompactTest(Rounds(16)));
            // At 16 rounds (33 messages) nothing is shortened at all, and `shortened_before`
            // reports 0.
            Assert.Equal(0, whole["shortened_before"]);
            Assert.DoesNotContain("shortened", js.Serialize(whole["messages"]));

            var cut = js.Deserialize<Dictionary<string, object>>(addin.CompactTest(Rounds(20)));
            var messages = (System.Collections.ArrayList)cut["messages"];
            // 20 rounds: the results from round 12's (message 26) on stay whole, and what comes after them.
            Assert.Equal(26, cut["shortened_before"]);
            // Returns the serialized first content block of message i, which holds either the
            // `tool_use` or the `tool_result`.
            Func<int, string> block = i => js.Serialize(((System.Collections.ArrayList)((Dictionary<string, object>)messages[i])["content"])[0]);
            // Index 24 is round 11's `tool_result` and index 23 its `tool_use`, both before the
            // cut. Index 26 is round 12's result and 27 round 13's `tool_use`, both after it.
            Assert.Contains("older result shortened", block(24));
            Assert.Contains("characters of input, shortened", block(23));
            Assert.DoesNotContain("shortened", block(26));
            Assert.DoesNotContain("shortened", block(27));
        }

        [Fact]
        public void LicenceKeyDialogStoresTheKeys()
        {
            // Any key left by an earlier test is cleared first, so the empty licence after Cancel
            // proves Cancel stored nothing.
            NoKey();
            using (var form = new SettingsForm())
            {
                var boxes = form.Controls.OfType<TextBox>().ToList();
                // The first text box takes the licence key and the second the user's own key. Both
                // get surrounding spaces to check trimming.
                boxes[0].Text = "  abc-123 ";
                boxes[1].Text = " sk-own ";
                Click(form.Controls.OfType<Pill>().First(p => p.Text == "Cancel"));
            }
            Assert.Equal("", Settings.Licence);
            using (var form = new SettingsForm())
            {
                var boxes = form.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = "  abc-123 ";
                boxes[1].Text = " sk-own ";
                Click(form.Controls.OfType<Pill>().First(p => p.Text == "OK"));
            }
            // On OK the licence key is trimmed and upper-cased, while the own key is only trimmed.
            // The licence key is also written into the per-user config file.
            Assert.Equal("ABC-123", Settings.Licence);
            Assert.Equal("sk-own", Settings.OwnKey);
            Assert.Contains("\"licence_key\":\"ABC-123\"", File.ReadAllText(OperatorConfig));
            // The cleanup undoes everything the dialog stored, so the key tests that follow start
            // with no keys.
            Settings.OwnKey = "";
            NoKey();
        }
    }
}
