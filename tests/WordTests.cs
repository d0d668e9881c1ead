/*
 * Drives the add-in's Word tools by name through Connect.ToolTest, sending JSON built from
 * anonymous objects and parsing the JSON reply. The constructor turns Settings.Live off, writes a
 * three-line text file, opens it as the active document and connects the add-in, so each test
 * starts from the paragraphs Tender, We offer the works. and Yours faithfully. Dispose turns Live
 * back on, because the setting is shared across tests. Assertions check the tool reply and then
 * the document text, in which paragraphs end in \r, table cells in \r\a and page breaks show as
 * \f.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using LorraVel.AI;
using Xunit;
using Word = Office.Word;

namespace Tests
{
    /// <summary>The AI's Word tools through Connect.ToolTest, with the stand-in Word handed to OnConnection.</summary>
    public class WordTests : IDisposable
    {
        readonly Connect addin = new Connect();
        readonly Word.Application app = new Word.Application();
        readonly JavaScriptSerializer js = new JavaScriptSerializer();

        public WordTests()
        {
            // ShowTypingGivesTheSameText switches Live on and expects the same text either way.
            Settings.Live = false;
            string txt = Path.Combine(Files.Dir(), "letter.txt");
            File.WriteAllLines(txt, new[] { "Tender", "We offer the works.", "Yours faithfully" });
            app.Documents.Open(txt);
            Array custom = new object[0];
            addin.OnConnection(app, 0, new Office.AddIn(), ref custom);
        }

        public void Dispose() { Settings.Live = true; }

        Word.Document Doc { get { return app.ActiveDocument; } }
        string Text { get { return Doc.Content.Text; } }

        Dictionary<string, object> Tool(string name, object input)
        {
            // A reply that starts with ERROR fails the test, with the reply as the message.
            string r = addin.ToolTest(name, js.Serialize(input));
            Assert.False(r.StartsWith("ERROR"), r);
            return js.Deserialize<Dictionary<string, object>>(r);
        }

        /// <summary>
        /// Tools use 0-based paragraph indexes, but the document's Paragraphs collection is
        /// 1-based, hence the +1.
        /// </summary>
        string Style(int i) { return Doc.Paragraphs[i + 1].Style.NameLocal; }

        [Fact]
        public void NewDocument()
        {
            // new_document adds a second document and makes it active; its content is a single
            // paragraph mark.
            Assert.Equal("Document1", Tool("new_document", new { })["document"]);
            Assert.Equal("\r", Text);
            Assert.Equal(2, app.Documents.Count);
        }

        [Fact]
        public void DocumentOverview()
        {
            Tool("format_text", new { start = 0, style = "Heading 1" });
            Tool("insert_table", new { values = new[] { new[] { "a", "b" } } });
            // Characters 3 to 6 of Tender (T0 e1 n2 d3 e4 r5) are selected, and the overview
            // reports them as der.
            Doc.Range(3, 6).Select();
            var r = Tool("get_document_overview", new { });
            Assert.Equal("letter.txt", r["document"]);
            Assert.Equal("[{\"index\":0,\"style\":\"Heading 1\",\"text\":\"Tender\"}]", js.Serialize(r["headings"]));
            Assert.Equal("[{\"index\":0,\"rows\":1}]", js.Serialize(r["tables"]));
            // Nine words: one in the heading, four and two in the next paragraphs, and the two
            // table cells.
            Assert.Equal(9, r["words"]);
            Assert.Equal("der", r["selection"]);
            Assert.Equal(new object[] { "Tender", "We offer the works.", "Yours faithfully", "a", "b" },
                         ((System.Collections.IList)r["first_paragraphs"]).Cast<Dictionary<string, object>>().Select(p => p["text"]));
        }

        [Fact]
        public void ReadParagraphs()
        {
            Tool("format_text", new { start = 1, style = "List Bullet" });
            Tool("insert_table", new { values = new[] { new[] { "x" } }, header = false });
            // A start of -3 and a count of 500 are clamped, so all six paragraphs come back; the
            // list and in_table flags appear only when true.
            var r = Tool("read_paragraphs", new { start = -3, count = 500 });
            Assert.Equal(6, r["total"]);
            Assert.Equal("[{\"index\":0,\"style\":\"Normal\",\"text\":\"Tender\"},{\"index\":1,\"style\":\"List Bullet\",\"text\":\"We offer the works.\",\"list\":true},"
                + "{\"index\":2,\"style\":\"Normal\",\"text\":\"Yours faithfully\"},{\"index\":3,\"style\":\"Normal\",\"text\":\"x\",\"in_table\":true},"
                + "{\"index\":4,\"style\":\"Normal\",\"text\":\"\"},{\"index\":5,\"style\":\"Normal\",\"text\":\"\"}]", js.Serialize(r["paragraphs"]));
            Assert.Equal("[{\"index\":2,\"style\":\"Normal\",\"text\":\"Yours faithfully\"}]", js.Serialize(Tool("read_paragraphs", new { start = 2, count = 1 })["paragraphs"]));
        }

        [Fact]
        public void ReadAndInsertTables()
        {
            // The longer second row makes the table three columns wide, the short row is padded
            // with an empty cell, and the number 10 is read back as text.
            var made = Tool("insert_table", new { values = new object[] { new[] { "Item", "Qty" }, new object[] { "Cement", 10, "bags" } }, location = "after_paragraph", index = 0 });
            Assert.Equal("{\"rows\":2,\"columns\":3}", js.Serialize(made));
            Tool("insert_table", new { values = new[] { new[] { "z" } } });
            Assert.Equal("[{\"index\":0,\"values\":[[\"Item\",\"Qty\",\"\"],[\"Cement\",\"10\",\"bags\"]]},{\"index\":1,\"values\":[[\"z\"]]}]", js.Serialize(Tool("read_tables", new { })["tables"]));
            Assert.Equal("[{\"index\":1,\"values\":[[\"z\"]]}]", js.Serialize(Tool("read_tables", new { index = 1 })["tables"]));
            // The table sits after paragraph 0, behind an empty paragraph, with its header row bold and shaded.
            Assert.StartsWith("Tender\rItem\r\aQty\r\a\r\aCement\r\a10\r\abags\r\a\rWe offer", Text);
            var table = Doc.Tables.Cast<Word.Table>().First();
            Assert.True(table.Rows[1].HeadingFormat);
            // Word reports true as -1, so only the header row is bold.
            Assert.Equal(-1, table.Rows[1].Range.Font.Bold);
            Assert.Equal(0, table.Rows[2].Range.Font.Bold);
            Assert.Equal(4467231, table.Rows[1].Shading.BackgroundPatternColor);
            Assert.True(table.Borders.Enable);
        }

        [Fact]
        public void InsertParagraphsAtEachLocation()
        {
            // Runs one insert_paragraphs call and returns the full text, so each step builds on
            // the one before.
            Func<object, string> at = where =>
            {
                Tool("insert_paragraphs", where);
                return Text;
            };
            var p = new[] { new { text = "New", style = "Heading 2" } };
            // The first 11 characters cover New\rTender\r.
            Assert.Equal("New\rTender\r", at(new { paragraphs = p, location = "start" }).Substring(0, 11));
            Assert.Equal("Heading 2", Style(0));
            Assert.Equal("Normal", Style(1));
            // New is now paragraph 0, so index 2 is We offer, and B lands before it; A then
            // follows B, and replace_paragraph 2 swaps B for R1 and R2.
            Assert.Contains("Tender\rB\rWe offer", at(new { paragraphs = new[] { new { text = "B" } }, location = "before_paragraph", index = 2 }));
            Assert.Contains("Tender\rB\rA\rWe offer", at(new { paragraphs = new[] { new { text = "A" } }, location = "after_paragraph", index = 2 }));
            Assert.StartsWith("New\rTender\rR1\rR2\rA\rWe offer", at(new { paragraphs = new[] { new { text = "R1" }, new { text = "R2" } }, location = "replace_paragraph", index = 2 }));
            // Without a location the paragraphs are appended, and an empty paragraph still follows
            // them, so E is second from last.
            Assert.EndsWith("Yours faithfully\rE\r\r", at(new { paragraphs = new[] { new { text = "E", style = "Quote" } } }));
            Assert.Equal("Quote", Style(Doc.Paragraphs.Count - 2));

            Doc.Range(0, 3).Select();
            // Replacing the selected New (characters 0 to 3) puts S in its own paragraph, between
            // empty paragraph marks.
            Assert.StartsWith("\rS\r\rTender", at(new { paragraphs = new[] { new { text = "S" } }, location = "replace_selection" }));
            Doc.Range(1, 2).Select();
            // Range 1 to 2 now covers S, so after_selection puts T right after it.
            Assert.StartsWith("\rS\rT\r\rTender", at(new { paragraphs = new[] { new { text = "T" } }, location = "after_selection" }));
        }

        [Fact]
        public void InsertHtml()
        {
            // h2, p and li elements become paragraphs with Heading 2 or Normal style, and entities
            // are decoded.
            Tool("insert_html", new { html = "<h2>Scope</h2><p>Walls &amp; roof</p><ul><li>Blocks</li></ul>", location = "start" });
            Assert.StartsWith("Scope\rWalls & roof\rBlocks\rTender\r", Text);
            Assert.Equal("Heading 2", Style(0));
            Assert.Equal("Normal", Style(1));
        }

        [Fact]
        public void ReplaceAndDeleteParagraphs()
        {
            Tool("format_text", new { start = 1, style = "Quote" });
            Tool("replace_paragraph", new { index = 1, text = "We decline." });
            Assert.Equal("Tender\rWe decline.\rYours faithfully\r", Text);
            Assert.Equal("Quote", Style(1));
            // A count of 9 goes past the end, so only the two paragraphs from index 1 onward are
            // deleted, and the reply reports 2.
            Assert.Equal(2, Tool("delete_paragraphs", new { start = 1, count = 9 })["deleted"]);
            Assert.Equal("Tender\r\r", Text);
        }

        [Fact]
        public void FindReplace()
        {
            Tool("insert_paragraphs", new { paragraphs = new[] { new { text = "the The theatre" } } });
            // The default search ignores case and matches inside words: the works, the, The and
            // the start of theatre make 4.
            Assert.Equal(4, Tool("find_replace", new { find = "the", replace = "a" })["replaced"]);
            Assert.EndsWith("We offer a works.\rYours faithfully\ra a aatre\r\r", Text);
            Tool("insert_paragraphs", new { paragraphs = new[] { new { text = "the The theatre" } } });
            // With match case and whole word set, only the standalone The matches.
            Assert.Equal(1, Tool("find_replace", new { find = "The", replace = "X", match_case = true, whole_word = true })["replaced"]);
            Assert.Contains("the X theatre", Text);
        }

        [Fact]
        public void FormatText()
        {
            Assert.Equal(1, Tool("format_text", new { find = "offer", bold = true, italic = true, underline = true, color = "#FF8000", highlight = "yellow", size = 14, font = "Arial" })["formatted"]);
            var r = Doc.Range(Text.IndexOf("offer"), Text.IndexOf("offer") + 5);
            // #FF8000 reads back as 0x0080FF, with the red byte moved to the low end, which is
            // also why red reads back as 255.
            Assert.Equal(new object[] { -1, -1, 1, 0x0080FF, 14.0, "Arial", 7 }, new object[] { r.Font.Bold, r.Font.Italic, r.Font.Underline, r.Font.Color, r.Font.Size, r.Font.Name, r.HighlightColorIndex });
            Assert.Equal(0, Doc.Range(0, 3).Font.Bold);

            Assert.Equal(2, Tool("format_text", new { start = 1, count = 2, alignment = "center", color = "red" })["formatted"]);
            // Paragraphs[3] is index 2 and is centred, while Paragraphs[1], index 0, keeps
            // alignment 0.
            Assert.Equal(1, Doc.Paragraphs[3].Range.ParagraphFormat.Alignment);
            Assert.Equal(255, Doc.Paragraphs[3].Range.Font.Color);
            Assert.Equal(0, Doc.Paragraphs[1].Range.ParagraphFormat.Alignment);

            Doc.Range(0, 6).Select();
            // With neither find nor start, the selected Tender is formatted, and highlight none
            // there leaves offer's highlight at 7.
            Assert.Equal(1, Tool("format_text", new { style = "Title", highlight = "none" })["formatted"]);
            Assert.Equal("Title", Style(0));
            Assert.Equal(7, Doc.Range(Text.IndexOf("offer"), Text.IndexOf("offer") + 1).HighlightColorIndex);
        }

        [Fact]
        public void CommentsHeadersAndPageBreaks()
        {
            // find matches WORKS against works regardless of case.
            Assert.Equal("{\"ok\":true}", addin.ToolTest("add_comment", js.Serialize(new { find = "WORKS", comment = "Which works?" })));
            Assert.Equal(1, Doc.Comments.Count);
            Assert.Equal("{\"sections\":1}", addin.ToolTest("set_header_footer", js.Serialize(new { header = "Tender 12", footer = "Page" })));
            // Sections is read at index 0 here, while headers and footers are read at index 1.
            Assert.Equal("Tender 12", Doc.Sections[0].Headers[1].Range.Text);
            Assert.Equal("Page", Doc.Sections[0].Footers[1].Range.Text);
            // Without an index the break goes at the end; with index 0 it follows the first
            // paragraph.
            Tool("insert_page_break", new { });
            Assert.EndsWith("Yours faithfully\r\f\r", Text);
            Tool("insert_page_break", new { index = 0 });
            Assert.StartsWith("Tender\r\fWe offer", Text);
        }

        [Fact]
        public void ShowTypingGivesTheSameText()
        {
            // Leading and trailing spaces and an empty paragraph must come out the same with Live
            // off and on.
            var p = new[] { new { text = "  One two three four five six seven.  " }, new { text = "" } };
            Tool("new_document", new { });
            Tool("insert_paragraphs", new { paragraphs = p, location = "start" });
            string still = Text;
            Settings.Live = true;
            Tool("new_document", new { });
            Tool("insert_paragraphs", new { paragraphs = p, location = "start" });
            Assert.Equal("  One two three four five six seven.  \r\r\r", Text);
            Assert.Equal(still, Text);
        }

        [Fact]
        public void ErrorPaths()
        {
            // The error names the valid range 0-2 for the three paragraphs.
            Assert.Equal("ERROR paragraph index 7 does not exist (0-2). Read the document again.", addin.ToolTest("replace_paragraph", "{\"index\":7,\"text\":\"x\"}"));
            // before_paragraph without an index is read as -1 and rejected.
            Assert.StartsWith("ERROR paragraph index -1", addin.ToolTest("insert_paragraphs", "{\"location\":\"before_paragraph\",\"paragraphs\":[]}"));
            Assert.Equal("ERROR find is empty", addin.ToolTest("find_replace", "{\"find\":\"\"}"));
            // add_comment reports text that is not found as a JSON error object, not as an ERROR
            // string.
            Assert.Equal("{\"error\":\"text not found: nowhere\"}", addin.ToolTest("add_comment", "{\"find\":\"nowhere\",\"comment\":\"c\"}"));
            Assert.Equal("ERROR no rows", addin.ToolTest("insert_table", "{\"values\":[]}"));
            Assert.Equal("ERROR unknown tool read_range", addin.ToolTest("read_range", "{}"));
            // None of the failed calls changed the document.
            Assert.Equal("Tender\rWe offer the works.\rYours faithfully\r", Text);
        }
    }
}
