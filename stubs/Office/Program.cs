// Stand-in for Microsoft Office: the host that loads the LorraVel AI add-in as Excel, Word or
// Outlook would. It creates the host's application object, connects the add-in, shows its
// ribbon and calls the ribbon's callbacks, and shows a plain view of the open document.
//   Office.exe excel|word|outlook [files...]
using System;
using System.Linq;
using System.Windows.Forms;

namespace Office
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string host = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            var files = args.Skip(1).ToArray();
            object app;
            Func<Control> view;
            switch (host)
            {
                case "excel":
                    var excel = new Excel.Application();
                    foreach (var f in files) excel.Workbooks.Open(f);
                    if (files.Length == 0) excel.Workbooks.Add();
                    app = excel;
                    view = () => new SheetView(excel);
                    break;
                case "word":
                    var word = new Word.Application();
                    foreach (var f in files) word.Documents.Open(f);
                    if (files.Length == 0) word.Documents.Add();
                    app = word;
                    view = () => new DocumentView(word);
                    break;
                case "outlook":
                    var outlook = new Outlook.Application();
                    foreach (var f in files) outlook.Load(f);
                    app = outlook;
                    view = () => new MailView(outlook);
                    break;
                default:
                    Console.Error.WriteLine("usage: Office.exe excel|word|outlook [files...]");
                    return 2;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostWindow(host, app, view()));
            return 0;
        }
    }

    /// <summary>What Office hands the add-in in OnConnection; the add-in sets Object to itself.</summary>
    public class AddIn
    {
        public object Object { get; set; }
    }
}
