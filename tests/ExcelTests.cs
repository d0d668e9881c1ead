/*
 * Runs the add-in's Excel tools by name through `ToolTest`, with JSON input, against the Excel
 * `Application` object given to `OnConnection`. Each test starts with one empty workbook, "Book1",
 * which the tools must leave as the active workbook. Reference workbooks opened by the tools stay
 * open until `EndJob`. Input files are built with `Files.Xlsx` in a fresh temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using LorraVel.AI;
using Xunit;
using Excel = Office.Excel;

namespace Tests
{
    /// <summary>The add-in's Excel tools and Tender Pricer buttons, with the stand-in Excel handed to OnConnection.</summary>
    public class ExcelTests
    {
        readonly Connect addin = new Connect();
        readonly Excel.Application app = new Excel.Application();
        readonly JavaScriptSerializer js = new JavaScriptSerializer();
        readonly string dir = Files.Dir();

        public ExcelTests()
        {
            // This makes the user's workbook "Book1", which the assertions expect to stay active.
            app.Workbooks.Add();
            Array custom = new object[0];
            var inst = new Office.AddIn();
            addin.OnConnection(app, 0, inst, ref custom);
            // `OnConnection` must register the add-in object on the `AddIn` instance it is given.
            Assert.Same(addin, inst.Object);
        }

        /// <summary>
        /// The call fails the test when the reply starts with "ERROR", and the reply text becomes
        /// the assertion message; otherwise the reply is parsed as a JSON object.
        /// </summary>
        Dictionary<string, object> Tool(string name, object input)
        {
            string r = addin.ToolTest(name, js.Serialize(input));
            Assert.False(r.StartsWith("ERROR"), r);
            return js.Deserialize<Dictionary<string, object>>(r);
        }

        /// <summary>
        /// Turns the serializer's `ArrayList` into an array that `Assert.Equal` can compare element
        /// by element.
        /// </summary>
        static object[] L(object list) { return ((System.Collections.IList)list).Cast<object>().ToArray(); }

        string Book(string name, params object[][] rows) { return Files.Xlsx(Path.Combine(dir, name), ("Data", rows)); }

        [Fact]
        public void ListWorkbooks()
        {
            Book("a.xlsx", new object[] { 1 });
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            Files.Xlsx(Path.Combine(dir, "sub", "b.xlsx"), ("One", new[] { new object[] { 1, 2 } }), ("Two", new object[0][]));
            // A file whose name starts with "~$" is made next to the real one; `count` of 1 shows
            // it and the subfolder are both left out when `subfolders` is not set.
            File.WriteAllText(Path.Combine(dir, "~$a.xlsx"), "");
            var r = Tool("list_workbooks", new { folder = dir });
            Assert.Equal("{\"name\":\"Book1\",\"path\":\"Book1\",\"sheets\":[\"Sheet1\"],\"active\":true}", js.Serialize((L(r["open_workbooks"])).Single()));
            Assert.Equal(1, r["count"]);
            var all = Tool("list_workbooks", new { folder = dir, subfolders = true });
            var b = (Dictionary<string, object>)(L(all["files"])).Last();
            Assert.Equal("b.xlsx", b["name"]);
            // Sheet "Two" has no rows, so `Files.Xlsx` gives it the dimension A1:A1, which is what
            // the listing reports.
            Assert.Equal(new object[] { "One (A1:B1)", "Two (A1:A1)" }, L(b["sheets"]));
            Assert.StartsWith("ERROR folder not found", addin.ToolTest("list_workbooks", js.Serialize(new { folder = Path.Combine(dir, "none") })));
        }

        [Fact]
        public void WorkbookOverview()
        {
            // Three rows by two columns starting at B2 give the used range B2:C4, rows 3 and
            // columns 2 in the overview.
            app.ActiveSheet.Range["B2", "C4"].Value2 = new object[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } };
            var open = Tool("get_workbook_overview", new { workbook = "Book1" });
            Assert.Equal("{\"name\":\"Sheet1\",\"used_range\":\"B2:C4\",\"rows\":3,\"columns\":2}", js.Serialize((L(open["sheets"])).Single()));
            string path = Book("ref.xlsx", new object[] { "Item", "Qty" }, new object[] { "Cement", 10 });
            // A full path opens that file as a reference workbook. `EndJob` at the end closes it
            // so no workbook is left open.
            var reference = Tool("get_workbook_overview", new { workbook = path });
            Assert.Equal("ref.xlsx", reference["workbook"]);
            Assert.Equal("A1:B2", ((Dictionary<string, object>)(L(reference["sheets"])).Single())["used_range"]);
            Assert.StartsWith("ERROR workbook not found", addin.ToolTest("get_workbook_overview", "{\"workbook\":\"nothere.xlsx\"}"));
            addin.EndJob();
        }

        [Fact]
        public void ReadRangeOnActiveAndReferenceWorkbooks()
        {
            app.ActiveSheet.Range["A1", "B2"].Value2 = new object[,] { { "Item", "Qty" }, { "Sand", 4 } };
            // With no sheet or address, the tool reads the used range of the active sheet.
            Assert.Equal("[[\"Item\",\"Qty\"],[\"Sand\",4]]", js.Serialize(Tool("read_range", new { })["values"]));
            Assert.Equal("[[4]]", js.Serialize(Tool("read_range", new { sheet = "Sheet1", address = "B2" })["values"]));

            string path = Book("ref.xlsx", new object[] { "Item", "Rate" }, new object[] { "Cement", 12.5 });
            var r = Tool("read_range", new { workbook = path, address = "A2:B2" });
            Assert.Equal("[[\"Cement\",12.5]]", js.Serialize(r["values"]));
            // The reference workbook stays open, hidden and read-only, for the job, and the user's stays active.
            Assert.Equal(2, app.Workbooks.Count);
            Assert.False(app.Workbooks.Cast<Excel.Workbook>().Last().Windows[1].Visible);
            Assert.Equal("Book1", app.ActiveWorkbook.Name);
            // Only "Book1" is listed as open, so the hidden reference workbook is left out of
            // `open_workbooks`.
            Assert.Single(L(Tool("list_workbooks", new { })["open_workbooks"]));
            Assert.Equal("ok", addin.EndJob());
            Assert.Equal(1, app.Workbooks.Count);
        }

        [Fact]
        public void CombineSheetsMode()
        {
            string a = Files.Xlsx(Path.Combine(dir, "north.xlsx"), ("Data", new[] { new object[] { "x" } }));
            string b = Files.Xlsx(Path.Combine(dir, "south.xlsx"), ("Walls", new[] { new object[] { 1 } }), ("Roof:Main", new[] { new object[] { 2 } }));
            File.WriteAllText(Path.Combine(dir, "broken.xlsx"), "not a workbook");
            // In the default mode every sheet is copied into the active workbook. A source with
            // one sheet is named after its file ("north"); one with several sheets gets file-sheet
            // names, with ':' replaced by '_'. The unreadable file is reported under `errors`
            // while the others are still copied.
            var r = Tool("combine_workbooks", new { folder = dir });
            var book = app.ActiveWorkbook;
            Assert.Equal(new[] { "Sheet1", "north", "south-Walls", "south-Roof_Main" },
                         book.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name));
            Assert.Equal(2, r["workbooks_done"]);
            Assert.Equal("broken.xlsx", ((Dictionary<string, object>)(L(r["errors"])).Single())["file"]);
            Assert.Equal("x", book.Worksheets["north"].Range["A1"].Value2);
            // The source workbooks are closed again once copied.
            Assert.Equal(1, app.Workbooks.Count);

            // Combined again, the names are kept unique.
            Tool("combine_workbooks", new { files = new[] { a } });
            // Copying "north" a second time finds the name taken, so the new sheet becomes "north
            // (2)".
            Assert.Equal("north (2)", book.Worksheets[book.Worksheets.Count].Name);
        }

        [Fact]
        public void CombineStackMode()
        {
            // The all-null row between Cement and Sand must be skipped. The three sources,
            // including the CSV file, have differently named columns.
            Book("a.xlsx", new object[] { "Item", "Qty" }, new object[] { "Cement", 10 }, new object[] { null, null }, new object[] { "Sand", 4 });
            Book("b.xlsx", new object[] { "Item", "Rate" }, new object[] { "Blocks", 2.5 });
            File.WriteAllText(Path.Combine(dir, "c.csv"), "Item,Qty\nGravel,3\n");
            var r = Tool("combine_workbooks", new { folder = dir, mode = "stack" });
            Assert.Equal(4, r["rows"]);
            // The columns are the union of all headers in the order first seen. Each row fills
            // only its own columns, leaving the rest null: b's row has no Qty, and a's and c's
            // rows have no Rate.
            Assert.Equal(new object[] { "Item", "Qty", "Rate" }, L(r["columns"]));
            var ws = app.ActiveWorkbook.Worksheets["Combined"];
            object[,] v = (object[,])ws.UsedRange.Value2;
            // The first column holds each source's file name without its extension, and numbers
            // read back from Excel as doubles, e.g. 10.0.
            Assert.Equal(new object[] { "Source file", "Item", "Qty", "Rate", "a", "Cement", 10.0, null, "a", "Sand", 4.0, null, "b", "Blocks", null, 2.5, "c", "Gravel", 3.0, null }, v.Cast<object>());
            Assert.True(ws.Range["A1", "D1"].Font.Bold);
            Assert.True(app.ActiveWindow.FreezePanes);
        }

        [Fact]
        public void CombineErrors()
        {
            // Giving neither `files` nor `folder` is refused, as is a tool name the add-in does
            // not know.
            Assert.Equal("ERROR no workbooks to combine: give files (full paths) or a folder", addin.ToolTest("combine_workbooks", "{}"));
            Assert.StartsWith("ERROR folder not found", addin.ToolTest("combine_workbooks", js.Serialize(new { folder = Path.Combine(dir, "none") })));
            Assert.Equal("ERROR unknown tool format_cells", addin.ToolTest("format_cells", "{}"));
        }

        [Fact]
        public void TenderPricerButtons()
        {
            // The pricer buttons depend only on whether this .xlam file exists in the user's
            // add-ins folder; deleting it first makes the test start from the missing case.
            string xlam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "AddIns", "TenderPricer.xlam");
            if (File.Exists(xlam)) File.Delete(xlam);
            var control = new Office.RibbonControl("aqTender", null);
            Assert.False(addin.GetTpVisible(control));
            Assert.StartsWith("Tender Pricer is not installed", addin.TpTest("price"));

            Directory.CreateDirectory(Path.GetDirectoryName(xlam));
            File.WriteAllText(xlam, "");
            Assert.True(addin.GetTpVisible(control));
            // Once the file exists, the button opens it as a workbook in Excel, while the user's
            // "Book1" stays active.
            Assert.Equal("ok", addin.TpTest("price"));
            Assert.Contains(app.Workbooks.Cast<Excel.Workbook>(), w => w.Name == "TenderPricer.xlam");
            Assert.Equal("Book1", app.ActiveWorkbook.Name);
            File.Delete(xlam);
        }
    }
}
