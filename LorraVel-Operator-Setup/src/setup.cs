// LorraVel Operator setup.
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Installs a per-user bundle of programs from resources embedded in the executable. Main reads the
/// command-line switches and the embedded versions.txt into a shared version table, then shows a
/// small status window. That window's Shown event starts a worker thread that calls Run, and the
/// worker closes the window when it finishes, so Application.Run returns and Main can report the
/// outcome. Run installs the Operator files and the Office add-in registration first, then hands
/// two more bundles to their own PowerShell scripts, collecting messages for the user in a shared
/// list. The static flags, log path, temp folder and form are set by Main and Run before any helper
/// reads them.
/// </summary>
static class Setup
{
    const string Title = "LorraVel Operator Setup";
    const string Help = "Help: support@helpdesk.example or WhatsApp +1 555 0100";
    /// <summary>
    /// These flags come from the command line; background forces the other two on.
    /// </summary>
    static bool silent, update, background;
    /// <summary>
    /// log is the path of the append-only log under LOCALAPPDATA; temp is a scratch path chosen
    /// anew by each Run and deleted when Run ends.
    /// </summary>
    static string log, temp;
    /// <summary>
    /// status and form belong to the UI thread; worker code reaches them only through BeginInvoke
    /// or Invoke, in Say and Ask.
    /// </summary>
    static Label status;
    static Form form;
    /// <summary>
    /// Maps keys from versions.txt such as operator, ai, planswift and tenderpricer to version
    /// strings; reading a key the file lacks throws KeyNotFoundException.
    /// </summary>
    static Dictionary<string, string> ver = new Dictionary<string, string>();
    /// <summary>
    /// The same CLSID is written under both CLSID views and under the ProgId's CLSID subkey, so all
    /// three must agree.
    /// </summary>
    const string AiClsid = "{6E2B1D4A-7C38-4F5E-9A61-3B0C8D2F7A19}";
    const string AiProgId = "LorraVel.AI";

    /// <summary>
    /// The exit code is 0 on success and 1 on cancel or failure; the single-threaded apartment is
    /// required by the WinForms message loop and the message boxes.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // The cleanup runs before anything else, so every process started later inherits the
        // cleared environment.
        CleanEnvironment();
        // Switches match without regard to case and unknown arguments are ignored; for example "/s
        // /update" sets silent and update.
        foreach (string a in args)
        {
            if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
            if (a.Equals("/UPDATE", StringComparison.OrdinalIgnoreCase)) update = true;
            if (a.Equals("/BACKGROUND", StringComparison.OrdinalIgnoreCase)) background = true;
        }
        if (background) { silent = true; update = true; }

        string la = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        Directory.CreateDirectory(Path.Combine(la, "LorraVel"));
        log = Path.Combine(la, "LorraVel", "operator-setup.log");

        // Lines without '=' are skipped; the key is the text before the first '=' and the value
        // the text after it, both trimmed, so "ai = 2.1" stores ver["ai"] = "2.1". A later
        // duplicate key overwrites an earlier one.
        using (StreamReader r = new StreamReader(Res("versions.txt")))
        {
            string l;
            while ((l = r.ReadLine()) != null)
                if (l.Contains("=")) ver[l.Split('=')[0].Trim()] = l.Substring(l.IndexOf('=') + 1).Trim();
        }
        // This read throws before any UI appears when versions.txt has no operator key.
        Log("setup " + ver["operator"] + " started, args: " + String.Join(" ", args));

        // Only interactive runs ask for confirmation; Cancel or closing the box returns 1 and
        // installs nothing.
        if (!silent)
        {
            DialogResult dr = MessageBox.Show(
                "Install LorraVel Operator " + ver["operator"] + "?\n\n"
                + "This setup installs or updates, for your Windows user:\n"
                + "  - LorraVel Operator " + ver["operator"] + " and LorraVel for Excel\n"
                + "  - LorraVel AI " + ver["ai"] + ": an 'LorraVel AI' tab in Excel, Word and Outlook\n"
                + "  - LorraVel for PlanSwift " + ver["planswift"] + " (added to PlanSwift when PlanSwift is on this computer)\n"
                + "  - Tender Pricer " + ver["tenderpricer"] + " (Excel add-in, when Microsoft Excel is on this computer)\n\n"
                + "No administrator rights are needed.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (dr != DialogResult.OK) return 1;
        }

        Application.EnableVisualStyles();
        form = new Form();
        form.Text = Title; form.Width = 460; form.Height = 140;
        form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ShowInTaskbar = true; form.ControlBox = false;
        // If the icon cannot be extracted, the window keeps its default icon.
        try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
        status = new Label(); status.Left = 16; status.Top = 16; status.Width = 410; status.Height = 36;
        status.Text = "Starting...";
        ProgressBar bar = new ProgressBar(); bar.Left = 16; bar.Top = 60; bar.Width = 410;
        bar.Height = 18; bar.Style = ProgressBarStyle.Marquee;
        form.Controls.Add(status); form.Controls.Add(bar);
        // In silent mode the window is still created, because the worker's lifetime is tied to its
        // message loop, but it is made invisible and kept off the taskbar.
        if (silent) { form.Opacity = 0; form.ShowInTaskbar = false; }

        // The worker writes code and notes, and Main reads them only after Application.Run
        // returns, which happens after the worker has posted the close.
        int code = 0;
        List<string> notes = new List<string>();
        // The work starts on Shown so the form's handle exists before the worker calls BeginInvoke
        // or Invoke on it.
        form.Shown += delegate
        {
            new Thread(delegate()
            {
                try { code = Run(notes); }
                catch (Exception ex) { code = 1; Log("ERROR " + ex); notes.Add("ERROR " + ex.Message); }
                form.BeginInvoke(new MethodInvoker(() => { form.Close(); }));
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);

        // The path points at the installed copy, so a failed run can still restart an Operator
        // left by an earlier install.
        string exe = Path.Combine(InstallDir(), "LorraVel-Operator.exe");
        // A failed background update shows nothing; it logs the notes and restarts the existing
        // Operator if its file is present.
        if (code != 0 && background)
        {
            Log("background update failed, code " + code + ": " + String.Join(" | ", notes.ToArray()));
            if (File.Exists(exe)) Start(exe, "--background");
            return code;
        }
        if (code != 0)
        {
            MessageBox.Show("LorraVel Operator could not be installed:\n"
                + String.Join("\n", notes.ToArray()) + "\n\nLog: " + log + "\n\n" + Help,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return code;
        }
        if (background)
        {
            Log("background update: " + String.Join(" | ", notes.ToArray()));
            // After a background update, the Operator is started again only when no copy is
            // already running.
            if (Process.GetProcessesByName("LorraVel-Operator").Length == 0) Start(exe, "--background");
        }
        else if (update)
        {
            // Update runs that are not background runs announce the result and then always start
            // the Operator in background mode.
            MessageBox.Show("LorraVel Operator " + ver["operator"] + " is installed.\n\n"
                + "The Operator now works from Excel and Word: open Excel, click the 'LorraVel AI' tab > "
                + "'Give it a job', type the job and press Send. Its window no longer opens."
                + (notes.Count > 0 ? "\n\n" + String.Join("\n\n", notes.ToArray()) : ""),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Start(exe, "--background");
        }
        else if (!silent)
        {
            // Only a plain interactive install shows this summary; a silent run that is not an
            // update ends without any message.
            MessageBox.Show("Done.\n\n"
                + "- LorraVel Operator " + ver["operator"] + ": works from Excel and Word. Open Excel, "
                + "click the 'LorraVel AI' tab > 'Give it a job', type the job and press Send: you follow it there.\n"
                + (notes.Count > 0 ? "\n" + String.Join("\n\n", notes.ToArray()) + "\n" : ""),
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        Log("setup finished, code " + code);
        return code;
    }

    /// <summary>
    /// The scratch path is only named here; Unzip creates its subfolders. The steps run in a fixed
    /// order, so an exception in InstallOperator skips both bundles. The finally block removes the
    /// scratch folder on success and failure alike and ignores deletion errors, for example when
    /// nothing was ever unzipped.
    /// </summary>
    static int Run(List<string> notes)
    {
        temp = Path.Combine(Path.GetTempPath(), "LorraVelSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            InstallOperator();
            InstallPlanSwift(notes);
            InstallTenderPricer(notes);
            return 0;
        }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }

    static string InstallDir()
    {
        // A per-user folder under LOCALAPPDATA\Programs, which is why no administrator rights are
        // needed.
        return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "Programs", "LorraVel Operator");
    }

    // ---- the Operator: AI tab + LorraVel for Excel ----
    static void InstallOperator()
    {
        // Closes any running Operator, extracts operator.zip into InstallDir, replaces the
        // shortcuts, writes the Add/Remove entry and the Excel manifest path, then hands off to
        // InstallAI.
        Say("Installing LorraVel Operator " + ver["operator"] + "...");
        string dir = InstallDir();
        // A running Operator might be carrying out a job: ask the boss before closing it.
        if (!silent && !update && Process.GetProcessesByName("LorraVel-Operator").Length > 0)
        {
            Ask("LorraVel Operator is open. Stop any running job, then click OK: setup closes the Operator and continues.", MessageBoxButtons.OK);
        }
        else
        {
            // In silent or update runs, up to 30 one-second waits give the Operator time to exit
            // by itself before it is killed.
            for (int w = 0; w < 30 && Process.GetProcessesByName("LorraVel-Operator").Length > 0; w++)
                Thread.Sleep(1000);
        }
        foreach (Process p in Process.GetProcessesByName("LorraVel-Operator"))
        {
            // Kill errors are ignored, and each wait gives up after 10 seconds, so extraction
            // below may still meet locked files.
            try { Log("closing running Operator " + p.Id); p.Kill(); p.WaitForExit(10000); } catch { }
        }

        Directory.CreateDirectory(dir);
        using (ZipArchive z = new ZipArchive(Res("operator.zip"), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry e in z.Entries)
            {
                string dest = Path.Combine(dir, e.FullName);
                // Entry names are compared with forward slashes, so both "ai\x" and "ai/x" count
                // as AI entries.
                if (e.FullName.Replace('\\', '/').StartsWith("ai/"))
                {
                    // Every AI entry is written to the single versioned path from AiDll.
                    dest = AiDll(dir);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Each version lives in its own folder; a same-size copy that is in use is kept.
                    if (File.Exists(dest) && new FileInfo(dest).Length == e.Length) { try { e.ExtractToFile(dest, true); continue; } catch (IOException) { Log("LorraVel AI " + ver["ai"] + " already there and in use: kept"); continue; } }
                    e.ExtractToFile(dest, true);
                    continue;
                }
                // Other entries get up to 21 attempts, t running from 0 to 20 with one-second
                // pauses, on IOException or UnauthorizedAccessException; the last failure is
                // rethrown and fails Run.
                for (int t = 0; ; t++)
                {
                    try { e.ExtractToFile(dest, true); break; }
                    catch (IOException) { if (t >= 20) throw; Thread.Sleep(1000); }
                    catch (UnauthorizedAccessException) { if (t >= 20) throw; Thread.Sleep(1000); }
                }
            }
        string exe = Path.Combine(dir, "LorraVel-Operator.exe");
        string ico = Path.Combine(dir, "lorravel.ico");
        string un = Path.Combine(dir, "Uninstall.exe");
        Log("Operator files in " + dir);

        // Old Operator shortcuts and the old Programs folder are taken away.
        string progs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        // The LorraVel Start menu folder is kept; only the Operator shortcuts inside it are
        // removed, and an uninstall shortcut is added.
        string sm = Path.Combine(progs, "LorraVel");
        Directory.CreateDirectory(sm);
        foreach (string p in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "LorraVel Operator.lnk"),
                                     Path.Combine(sm, "LorraVel Operator.lnk") })
        {
            try { if (File.Exists(p)) { File.Delete(p); Log("removed " + p); } }
            catch (Exception remEx) { Log("could not remove " + p + ": " + remEx.Message); }
        }
        Shortcut(Path.Combine(sm, "Uninstall LorraVel Operator.lnk"), un, dir, null, "Remove LorraVel Operator");
        try { Directory.Delete(Path.Combine(progs, "LorraVel Operator"), true); } catch { }

        // Written under HKCU, so Add/Remove Programs lists the entry for this user only.
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorraVelOperator"))
        {
            rk.SetValue("DisplayName", "LorraVel Operator");
            rk.SetValue("DisplayVersion", ver["operator"]);
            rk.SetValue("Publisher", "NorroLix team");
            rk.SetValue("DisplayIcon", ico);
            rk.SetValue("URLInfoAbout", "https://www.vendor.example/shop/");
            rk.SetValue("InstallLocation", dir);
            rk.SetValue("UninstallString", "\"" + un + "\"");
            rk.SetValue("QuietUninstallString", "\"" + un + "\" /S");
            rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
            rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size in KB is based on the exe alone; FileInfo.Length throws if the exe was not
            // in the zip, which fails Run.
            rk.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        }
        // Adds the LorraVel for Excel tab and removes the Word one.
        using (RegistryKey wef = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\WEF\Developer"))
        {
            // Points Office 16 Excel at the manifest XML; DeleteValue with false does not throw
            // when the Word value is absent.
            wef.SetValue("LorraVelforExcel", Path.Combine(dir, "LorraVel-for-Excel.xml"));
            wef.DeleteValue("LorraVelforWord", false);
        }
        Log("Operator " + ver["operator"] + " installed");
        InstallAI(dir, ico, un, sm);
    }

    // ---- LorraVel AI ----
    static string AiDll(string dir) { return Path.Combine(dir, "ai", ver["ai"], "LorraVel-AI.dll"); }

    static void InstallAI(string dir, string ico, string un, string sm)
    {
        // Registers the AI DLL for this user as a managed COM class loaded through mscoree, marks
        // it to load in Excel, Word and Outlook, adds Office shortcuts and writes a second
        // Add/Remove entry.
        Say("Adding LorraVel AI to Excel, Word and Outlook...");
        string dll = AiDll(dir);
        // This identity string is what the COM loader asks for, so it must match the built DLL's
        // name and version.
        string assembly = @"LorraVel-AI, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
        // Per-user COM registration, in the native and the Wow6432Node view.
        foreach (string view in new[] { @"Software\Classes\CLSID\", @"Software\Classes\Wow6432Node\CLSID\" })
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(view + AiClsid))
            {
                key.SetValue("", "LorraVel.AI.Connect");
                using (RegistryKey pid = key.CreateSubKey("ProgId")) pid.SetValue("", AiProgId);
                using (RegistryKey cats = key.CreateSubKey(@"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}")) { }
                foreach (string sub in new[] { "InprocServer32", @"InprocServer32\1.0.0.0" })
                {
                    using (RegistryKey s = key.CreateSubKey(sub))
                    {
                        if (sub == "InprocServer32") { s.SetValue("", "mscoree.dll"); s.SetValue("ThreadingModel", "Both"); }
                        s.SetValue("Class", "LorraVel.AI.Connect");
                        s.SetValue("Assembly", assembly);
                        s.SetValue("RuntimeVersion", "v4.0.30319");
                        s.SetValue("CodeBase", "file:///" + dll.Replace('\\', '/'));
                    }
                }
            }
        }
        // The ProgId maps back to the CLSID, so the Office add-in key named LorraVel.AI resolves
        // to the class registered above.
        using (RegistryKey pidkey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + AiProgId))
        {
            pidkey.SetValue("", "LorraVel.AI.Connect");
            using (RegistryKey cl = pidkey.CreateSubKey("CLSID")) cl.SetValue("", AiClsid);
        }
        // LoadBehavior 3 = load on startup.
        foreach (string app in new[] { "Excel", "Word", "Outlook" })
        {
            using (RegistryKey add = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\" + app + @"\Addins\LorraVel.AI"))
            {
                add.SetValue("FriendlyName", "LorraVel AI");
                add.SetValue("Description", "LorraVel AI: tell the AI what to do in " + app + ". By the NorroLix team.");
                add.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }
        // Shortcuts for Excel and Word, then Add/Remove.
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Shortcuts are made only for applications whose exe is found, and each takes its icon
        // from that exe.
        foreach (string[] one in new[] { new[] { "excel.exe", "Excel" }, new[] { "winword.exe", "Word" } })
        {
            string target = OfficeExe(one[0]);
            if (target == null) continue;
            foreach (string lnk in new[] { Path.Combine(sm, "LorraVel AI for " + one[1] + ".lnk"), Path.Combine(desktop, "LorraVel AI for " + one[1] + ".lnk") })
                Shortcut(lnk, target, null, target, "Open " + one[1] + ": click the LorraVel AI tab and tell the AI what to do");
        }
        // Uses the same Uninstall.exe with /AI, so the AI can be removed on its own.
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorraVelAI"))
        {
            rk.SetValue("DisplayName", "LorraVel AI for Excel, Word and Outlook");
            rk.SetValue("DisplayVersion", ver["ai"]);
            rk.SetValue("Publisher", "NorroLix team");
            rk.SetValue("DisplayIcon", ico);
            rk.SetValue("URLInfoAbout", "https://www.vendor.example/shop/");
            rk.SetValue("InstallLocation", Path.GetDirectoryName(dll));
            rk.SetValue("UninstallString", "\"" + un + "\" /AI");
            rk.SetValue("QuietUninstallString", "\"" + un + "\" /AI /S");
            rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
            rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            rk.SetValue("EstimatedSize", 200, RegistryValueKind.DWord);
        }
        Log("LorraVel AI " + ver["ai"] + " registered: " + dll);
    }

    /// <summary>
    /// Checks the App Paths key under HKLM first, then HKCU, strips quotes from the default value
    /// and returns the first path that exists. Registry errors skip that root, and null means the
    /// program was not found.
    /// </summary>
    static string OfficeExe(string name)
    {
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            try
            {
                using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name))
                {
                    string v = k == null ? null : k.GetValue("") as string;
                    if (!String.IsNullOrEmpty(v) && File.Exists(v.Trim('"'))) return v.Trim('"');
                }
            }
            catch { }
        return null;
    }

    // ---- LorraVel for PlanSwift: its own installer, for people who own PlanSwift ----
    static void InstallPlanSwift(List<string> notes)
    {
        // Exit code 2 from the script means PlanSwift is absent and is not a failure. Any other
        // nonzero code only adds a note, so Run still returns 0.
        Say("Adding LorraVel for PlanSwift " + ver["planswift"] + "...");
        string dir = Unzip("planswift.zip", "planswift");
        int code = Ps(Path.Combine(dir, "install.ps1"), "-Quiet");
        Log("LorraVel for PlanSwift install.ps1 exit " + code);
        if (code == 2) { Log("PlanSwift not on this computer: payload kept for later"); return; }
        if (code != 0) notes.Add("LorraVel for PlanSwift could not be added to PlanSwift this time (code " + code + "). Close PlanSwift and run this setup again. Details: %LOCALAPPDATA%\\LorraVel\\planswift\\install.log");
    }

    // ---- Tender Pricer: needs Excel closed, and says so honestly ----
    static void InstallTenderPricer(List<string> notes)
    {
        // Skips when Excel is absent or when the registered version is at least the bundled one;
        // otherwise it waits for or asks for Excel to close, then runs the script.
        string want = ver["tenderpricer"];
        string excel = ExcelPath();
        if (excel == null)
        {
            Log("Tender Pricer skipped: Microsoft Excel not found");
            if (!silent) notes.Add("- Tender Pricer was not installed: it works inside Microsoft Excel (2016 or later), which is not on this computer.");
            return;
        }
        string installed = null;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TenderPricer"))
        { if (k != null) installed = k.GetValue("DisplayVersion") as string; }
        if (installed != null)
        {
            Version cur, req;
            // For example, installed "1.4.0" against wanted "1.3.2" skips; if either string fails
            // to parse, the install goes ahead.
            if (Version.TryParse(installed, out cur) && Version.TryParse(want, out req) && cur >= req)
            {
                Log("Tender Pricer " + installed + " already installed");
                if (!silent) notes.Add("- Tender Pricer " + installed + ": already up to date (Excel ribbon tab 'Tender Pricer').");
                return;
            }
        }
        // A background run waits with no time limit, checking every 30 seconds.
        if (background && Process.GetProcessesByName("EXCEL").Length > 0)
        {
            Log("Tender Pricer: waiting for Excel to close (background update)");
            while (Process.GetProcessesByName("EXCEL").Length > 0) Thread.Sleep(30000);
        }
        // Interactive runs ask until Excel is closed or the user cancels; clicking OK while Excel
        // is still open asks again.
        while (Process.GetProcessesByName("EXCEL").Length > 0)
        {
            if (!Ask("Please close all Excel windows (save your work first) so Tender Pricer " + want + " can be added to Excel, then click OK.\n\nCancel = skip Tender Pricer this time (run this setup again later to add it).", MessageBoxButtons.OKCancel))
            {
                Log("Tender Pricer skipped: Excel open, user chose to skip");
                notes.Add("- Tender Pricer was not installed because Excel was open. Close Excel and run LorraVel-Operator-Setup.exe again to add it.");
                return;
            }
        }
        Say("Adding Tender Pricer " + want + " to Excel (this can take a minute)...");
        string dir = Unzip("tenderpricer.zip", "tenderpricer");
        int code = Ps(Path.Combine(dir, "install.ps1"), "-Quiet");
        Log("Tender Pricer install.ps1 exit " + code);
        // Any nonzero code, including -1 from a Ps timeout, becomes a note rather than an
        // exception.
        if (code == 0) notes.Add("- Tender Pricer " + want + ": Excel ribbon tab 'Tender Pricer' and the desktop icon 'Tender Pricer'.");
        else notes.Add("- Tender Pricer could not be installed this time (code " + code + "). Close Excel and run this setup again.");
    }

    static string ExcelPath()
    {
        // Uses the same App Paths lookup as OfficeExe, fixed to excel.exe.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            try
            {
                using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe"))
                {
                    string v = k == null ? null : k.GetValue("") as string;
                    if (!String.IsNullOrEmpty(v) && File.Exists(v.Trim('"'))) return v.Trim('"');
                }
            }
            catch { }
        return null;
    }

    // ---- helpers ----
    static Stream Res(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }

    static string Unzip(string res, string sub)
    {
        // The files go under the per-run scratch folder and are deleted with it when Run ends.
        string dir = Path.Combine(temp, sub);
        Directory.CreateDirectory(dir);
        using (ZipArchive z = new ZipArchive(Res(res), ZipArchiveMode.Read)) z.ExtractToDirectory(dir);
        return dir;
    }

    static int Ps(string script, string extra)
    {
        // The extra text is appended unquoted, so it must already be valid PowerShell arguments.
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" " + extra);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.WorkingDirectory = Path.GetDirectoryName(script);
        using (Process p = Process.Start(psi))
        {
            // Waits at most 900000 ms (15 minutes); on timeout the process is killed and -1 is
            // returned.
            if (!p.WaitForExit(900000)) { try { p.Kill(); } catch { } return -1; }
            return p.ExitCode;
        }
    }

    static void Shortcut(string lnk, string target, string wd, string icon, string desc)
    {
        try
        {
            // WScript.Shell is late-bound through dynamic, and any error is logged rather than
            // thrown, so a missing shortcut never fails the install.
            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic s = sh.CreateShortcut(lnk);
            s.TargetPath = target;
            if (wd != null) s.WorkingDirectory = wd;
            // The ",0" suffix selects the first icon in the file.
            if (icon != null) s.IconLocation = icon + ",0";
            s.Description = desc;
            s.Save();
        }
        catch (Exception e) { Log("shortcut " + lnk + ": " + e.Message); }
    }

    // PyInstaller leaves its own variables behind; clear them so a PyInstaller program
    // started from here unpacks as a new one.
    static void CleanEnvironment()
    {
        // Names are matched without regard to case, and the variables are cleared only in this
        // process's environment, which child processes inherit.
        foreach (object key in Environment.GetEnvironmentVariables().Keys)
        {
            string k = key.ToString();
            if (k.StartsWith("_PYI_", StringComparison.OrdinalIgnoreCase)
                || k.StartsWith("_MEI", StringComparison.OrdinalIgnoreCase))
                Environment.SetEnvironmentVariable(k, null);
        }
        // Set after the loop so it survives the prefix cleanup.
        Environment.SetEnvironmentVariable("PYINSTALLER_RESET_ENVIRONMENT", "1");
    }

    static void Start(string exe, string args = "")
    {
        // The shell starts the program in its own folder; a failure to start is logged and
        // swallowed.
        try { Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true }); }
        catch (Exception e) { Log("start " + exe + ": " + e.Message); }
    }

    static void Say(string text)
    {
        // The label is updated with BeginInvoke, so the worker does not wait on the UI thread;
        // errors such as a form that is already closed are ignored.
        Log(text);
        if (form != null && status != null)
            try { form.BeginInvoke(new MethodInvoker(() => { status.Text = text; })); } catch { }
    }

    static bool Ask(string text, MessageBoxButtons buttons = MessageBoxButtons.OK)
    {
        DialogResult dr = DialogResult.OK;
        // Invoke blocks the worker until the user answers; TopMost brings the box to the front
        // even when the status window is invisible.
        form.Invoke(new MethodInvoker(() =>
        {
            form.TopMost = true; form.Activate();
            dr = MessageBox.Show(form, text, Title, buttons, MessageBoxIcon.Warning);
            form.TopMost = false;
        }));
        // True only for OK; Cancel or closing the box gives false.
        return dr == DialogResult.OK;
    }

    static void Log(string m)
    {
        // Each line starts with a local timestamp in yyyy-MM-ddTHH:mm:ss form; a failed write,
        // including one before the log path is set, is ignored.
        try { File.AppendAllText(log, DateTime.Now.ToString("s") + "  " + m + Environment.NewLine); } catch { }
    }
}
