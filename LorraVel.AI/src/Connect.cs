/*
 * Connects the add-in to its Office host through COM and turns ribbon clicks into actions.
 * OnConnection stores the late-bound host object in App and sorts the host into Host as "excel",
 * "word" or "outlook". Ribbon XML, icons and balance text come from RibbonBar, and the action
 * buttons go through Panel(), which reuses one AiPanel or makes a new one. In Excel, the xlam
 * add-in at TpAddIn is found, opened if needed and driven through App.Run. The public methods that
 * return strings are test entry points: they report failures as text, and the ones that change
 * Host put it back before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorraVel.AI
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    [ProgId("LorraVel.AI")]
    [Guid("6E2B1D4A-7C38-4F5E-9A61-3B0C8D2F7A19")]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Late-bound host Application object shared by the static helpers, so they can only work
        /// between OnConnection and OnDisconnection, which clears it.
        /// </summary>
        internal static dynamic App;
        /// <summary>
        /// Stays empty until OnConnection runs; ribbon and panel code read it to choose
        /// host-specific behaviour.
        /// </summary>
        internal static string Host = "";
        /// <summary>
        /// The only panel instance: Panel() creates it on demand and creates a new one after it has
        /// been disposed.
        /// </summary>
        AiPanel panel;

        public void OnConnection(object Application, int ConnectMode, object AddInInst, ref Array custom)
        {
            App = Application;
            string name = "";
            // If reading Name throws, name stays empty and the checks below classify the host as
            // "outlook".
            try { name = (string)App.Name; } catch { }
            // Excel is tested first, and any name containing neither word, empty included, falls
            // through to "outlook".
            Host = name.IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0 ? "excel"
                 : name.IndexOf("Word", StringComparison.OrdinalIgnoreCase) >= 0 ? "word" : "outlook";
            // Setting the add-in's Object exposes this instance to COM callers, which is how the
            // public test methods below can be reached; a failure is ignored.
            try { ((dynamic)AddInInst).Object = this; } catch { }
        }
        public void OnDisconnection(int RemoveMode, ref Array custom)
        {
            // Errors while closing the panel are swallowed so that App is always cleared.
            try { if (panel != null) panel.Close(); } catch { }
            App = null;
        }
        public void OnAddInsUpdate(ref Array custom) { }
        /// <summary>
        /// Runs the refresh here and again from OnRibbonLoad, since either event may come last;
        /// TpRefresh does nothing unless the workbook is already open.
        /// </summary>
        public void OnStartupComplete(ref Array custom) { TpRefresh(); }
        public int TenderPricerTab { get { return Host == "excel" ? 2 : 0; } }
        /// <summary>
        /// Unlike RunTenderPricer, this never opens the workbook; it does nothing outside Excel or
        /// when the workbook is closed, and it ignores errors from the macro.
        /// </summary>
        static void TpRefresh() { if (Host != "excel" || !TpOpen()) return; try { App.Run("'TenderPricer.xlam'!TP_Run", "refresh"); } catch { } }
        public void OnBeginShutdown(ref Array custom) { }

        public string GetCustomUI(string RibbonID) { return RibbonBar.Xml(RibbonID); }
        public void OnRibbonLoad(object ribbonUI) { try { RibbonBar.Loaded(ribbonUI); } catch { } TpRefresh(); }

        // ---------------- ribbon callbacks ----------------
        public object GetIcon(IRibbonControl control) { try { return Pic.From(RibbonBar.Icon(control.Id)); } catch { return null; } }
        /// <summary>
        /// Every control wired to these two callbacks shows the same balance text and tooltip.
        /// </summary>
        public string GetLabel(IRibbonControl control) { return RibbonBar.BalanceText; }
        public string GetSupertip(IRibbonControl control) { return RibbonBar.BalanceTip; }

        /// <summary>
        /// Shows the panel on every call and returns it, so callers can chain an action onto it.
        /// </summary>
        AiPanel Panel()
        {
            if (panel == null || panel.IsDisposed) panel = new AiPanel();
            panel.ShowPanel();
            return panel;
        }

        /// <summary>
        /// Each button handler catches its own exceptions and shows them in a message box, so none
        /// reaches Office.
        /// </summary>
        public void OnAsk(IRibbonControl control) { try { Panel(); } catch (Exception e) { MessageBox.Show("LorraVel AI could not open: " + e.Message, "LorraVel AI"); } }
        public void OnNewJob(IRibbonControl control) { try { Panel().StartNewJob(); } catch (Exception e) { MessageBox.Show(e.Message, "LorraVel AI"); } }
        public void OnAddFiles(IRibbonControl control) { try { Panel().PickFiles(); } catch (Exception e) { MessageBox.Show(e.Message, "LorraVel AI"); } }
        public void OnAddFolder(IRibbonControl control) { try { Panel().PickFolder(); } catch (Exception e) { MessageBox.Show(e.Message, "LorraVel AI"); } }

        public void OnJob(IRibbonControl control)
        {
            try
            {
                // The job index is read from the control ID after its first five characters, and
                // element 3 of that job entry is passed to Prefill; IDs that don't parse or point
                // past the list do nothing.
                int i; var jobs = RibbonBar.HostJobs;
                if (int.TryParse(control.Id.Substring(5), out i) && i < jobs.Count) Panel().Prefill(jobs[i][3]);
            }
            catch (Exception e) { MessageBox.Show(e.Message, "LorraVel AI"); }
        }
        // The balance button doubles as status: click it to buy or to manage the key.
        public void OnBalance(IRibbonControl control)
        {
            // The checks run in order: a missing key opens settings, a low balance opens the shop,
            // and only otherwise does the panel open.
            if (RibbonBar.NoKey) { OnSettings(control); return; }
            if (RibbonBar.Low) { OnTopUp(control); return; }
            try { Panel(); } catch (Exception e) { MessageBox.Show("LorraVel AI could not open: " + e.Message, "LorraVel AI"); }
            // The ribbon is refreshed even when opening the panel failed.
            RibbonBar.Refresh();
        }
        public void OnSettings(IRibbonControl control)
        {
            // When the dialog closes, the open panel's balance and the ribbon are refreshed, so a
            // changed key shows at once.
            try { using (var f = new SettingsForm()) f.ShowDialog(); if (panel != null && !panel.IsDisposed) panel.RefreshBalance(); RibbonBar.Refresh(); }
            catch (Exception e) { MessageBox.Show(e.Message, "LorraVel AI"); }
        }
        public void OnTopUp(IRibbonControl control)
        { try { Process.Start("https://www.lorravel.example/shop/"); } catch { } }

        /// <summary>
        /// Per-user roaming AddIns folder; this property only builds the path and is checked with
        /// File.Exists where used.
        /// </summary>
        static string TpAddIn { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "AddIns", "TenderPricer.xlam"); } }

        // Whether Tender Pricer is already open.
        static bool TpOpen()
        {
            // Matches open workbooks by name, ignoring case. Any COM error, for example a host
            // without Workbooks, counts as not open.
            try { foreach (dynamic wb in App.Workbooks) if (string.Equals((string)wb.Name, "TenderPricer.xlam", StringComparison.OrdinalIgnoreCase)) return true; }
            catch { }
            return false;
        }

        /// <summary>
        /// The ribbon hides the Tender Pricer controls outside Excel, and in Excel when the
        /// workbook is neither open nor on disk.
        /// </summary>
        public bool GetTpVisible(IRibbonControl control) { return Host == "excel" && TpInstalled; }
        internal static bool TpInstalled { get { return TpOpen() || File.Exists(TpAddIn); } }

        /// <summary>
        /// The control's Tag carries the action name that is passed to the macro.
        /// </summary>
        public void OnTenderPricer(IRibbonControl control) { RunTenderPricer(control.Tag); }

        // Opens Tender Pricer when it isn't open and performs one action. It reports a failure instead of
        // raising one, and returns it as a string ("ok" when it worked).
        public static string RunTenderPricer(string action)
        {
            // Stays null while each step works; the first failure is kept and every later step is
            // skipped.
            string reason = null;
            if (!TpOpen())
            {
                if (!File.Exists(TpAddIn)) reason = "Tender Pricer is not installed. Run the LorraVel setup again (www.lorravel.example/shop/).";
                else try { App.Workbooks.Open(TpAddIn); }
                    catch (Exception e) { reason = "Tender Pricer could not be opened: " + e.Message.Split('\n')[0]; }
            }
            if (reason == null)
            {
                // Only a bool false from the macro means the action is unknown; any other return
                // value counts as success, and a thrown exception is reported as an outdated
                // workbook.
                try { object ok = App.Run("'TenderPricer.xlam'!TP_Run", action); if (ok is bool && !(bool)ok) reason = "Tender Pricer does not know the action '" + action + "'. Please update it: run the LorraVel setup again."; }
                catch (Exception)
                { reason = "Please update Tender Pricer: this version cannot be opened from the LorraVel AI tab. Run the LorraVel setup again (www.lorravel.example/shop/)."; }
            }
            // The message box is suppressed while testing is set, so TpTest gets only the returned
            // text.
            if (reason != null && !testing) MessageBox.Show(reason, "LorraVel AI · Tender Pricer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return reason ?? "ok";
        }
        /// <summary>
        /// Static, and set only for the length of a TpTest call.
        /// </summary>
        internal static bool testing;
        // Test entry: runs an action without showing a message box and returns the outcome.
        public string TpTest(string action) { testing = true; try { return RunTenderPricer(action); } finally { testing = false; } }

        internal static string OperatorExe
        {
            get
            {
                // Next to a development build the exe is two folders up; otherwise it is in the per-user install.
                string here = Path.GetDirectoryName(typeof(Connect).Assembly.Location) ?? "";
                // For example, an assembly in C:\dev\AI\bin\Release resolves to
                // C:\dev\AI\LorraVel-Operator.exe; the fallback path below is returned without
                // checking that it exists.
                string near = Path.GetFullPath(Path.Combine(here, "..", "..", "LorraVel-Operator.exe"));
                if (File.Exists(near)) return near;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LorraVel Operator", "LorraVel-Operator.exe");
            }
        }
        public void OnOperator(IRibbonControl control)
        {
            try
            {
                // The logs control creates the folder before opening it, so the shell always has a
                // folder to show; any other operator control starts the operator in the panel.
                if (control.Id == "opLogs")
                {
                    Directory.CreateDirectory(OperatorBridge.LogsFolder);
                    Process.Start(OperatorBridge.LogsFolder);
                    return;
                }
                Panel().StartOperator(null);
            }
            catch (Exception e) { MessageBox.Show(e.Message, "LorraVel Operator"); }
        }
        public void OnHelp(IRibbonControl control) { try { Process.Start("https://www.lorravel.example/training/"); } catch { } }

        // Renders a host's panel to a PNG.
        public string PanelPreview(string host, string png, int width, int height)
        {
            // Host is swapped so the new AiPanel is built for the requested host, and the finally
            // block restores it even if rendering fails.
            string was = Host;
            Host = host;
            try
            {
                using (var p = new AiPanel())
                {
                    p.StartPosition = FormStartPosition.Manual;
                    p.Location = new Point(-4000, -4000);   // off the desktop
                    p.ShowInTaskbar = false;
                    p.Size = new Size(width, height);
                    p.Show();
                    // Lets the form handle its pending layout and paint messages before it is
                    // captured.
                    Application.DoEvents();
                    using (var bmp = new Bitmap(p.Width, p.Height))
                    {
                        p.DrawToBitmap(bmp, new Rectangle(0, 0, p.Width, p.Height));
                        bmp.Save(png, ImageFormat.Png);
                    }
                    p.Hide();
                }
                // Returns "ok", or "ERROR " followed by the full exception text.
                return "ok";
            }
            catch (Exception e) { return "ERROR " + e; }
            finally { Host = was; }
        }

        /// <summary>The same thing for the ribbon: sheet plus XML per host, without Office running.</summary>
        public string RibbonTest(string host, string png)
        {
            string was = Host;
            Host = host;
            // Outlook's explorer ribbon ID is used for "outlook" and an empty ID for other hosts;
            // exceptions here are not caught and reach the caller.
            try { RibbonBar.Sheet(host, png); return RibbonBar.Xml(host == "outlook" ? "Microsoft.Outlook.Explorer" : ""); }
            finally { Host = was; }
        }

        public string DocTest(string path) { try { return AiPanel.DocTest(path); } catch (Exception e) { return "ERROR " + e.Message; } }
        public string ToolTest(string name, string json) { try { return Json.Ser(Tools.Run(name, Json.Obj(json))); } catch (Exception e) { return "ERROR " + e.Message; } }
        /// <summary>
        /// Only Excel closes the opened workbooks; the result is always "ok".
        /// </summary>
        public string EndJob() { if (Host == "excel") Books.CloseOpened(); return "ok"; }
        public string WorkbookInfo(string path) { return Json.Ser(Books.FileInfoOf(path)); }
        public string MachineIdTest() { return Api.MachineId(); }

        // Writes a key into a test config file (never the real one) and returns what is there.
        public string KeyTest(string configPath, string key)
        {
            // Refuses the real config path so that a test cannot overwrite the stored key.
            if (configPath.Equals(Settings.OperatorConfig, StringComparison.OrdinalIgnoreCase)) return "ERROR use a test file";
            Settings.WriteOperatorKey(key, configPath);
            // WriteOperatorKey swallows its errors, so the file may still be missing here.
            if (!File.Exists(configPath)) return "(no file)";
            return File.ReadAllText(configPath);
        }

        public string CompactTest(string json)
        {
            try
            {
                var messages = new List<object>();
                // The messages are copied into a List so that Compact can change them in place;
                // the changed list is returned together with Compact's count.
                foreach (object m in Json.List(Json.Obj(json), "messages")) messages.Add(m);
                int shortened = AiPanel.Compact(messages, 0);
                return Json.Ser(new Dictionary<string, object> { { "shortened_before", shortened }, { "messages", messages } });
            }
            catch (Exception e) { return "ERROR " + e.Message; }
        }
    }

    /// <summary>Converts an Image to the object type ribbon callbacks must return.</summary>
    internal class Pic : AxHost
    {
        /// <summary>
        /// Never instantiated; deriving from AxHost gives access to its protected static picture
        /// converter, which From uses.
        /// </summary>
        Pic() : base("") { }
        public static object From(Image i) { return GetIPictureDispFromPicture(i); }
    }
}
