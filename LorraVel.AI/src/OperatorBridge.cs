using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LorraVel.AI
{
    /// <summary>
    /// The add-in's side of the seam to the LorraVel Operator agent.
    /// Everything crosses it as a plain file in %APPDATA%: requests are
    /// written into the bridge folder, and events are read back from a
    /// log the agent appends to.
    /// </summary>
    internal static class OperatorBridge
    {
        /// <summary>
        /// Recomputed on every access, and each access creates the folder if it is absent, so
        /// callers never need to check that it exists first.
        /// </summary>
        static string Dir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "LorraVel Operator", "bridge");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// Unlike Dir, this only builds the path and never creates the folder, so a caller opening
        /// it must allow for it not being there.
        /// </summary>
        public static string LogsFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "LorraVel Operator", "logs");
            }
        }

        /// <summary>Hand a request to the agent — written to a temp name first and
        /// renamed into place, so the agent's watcher can never read a half-written
        /// file (a rename within one volume is atomic on NTFS).</summary>
        public static void Send(Dictionary<string, object> req)
        {
            string dir = Dir;
            // The random name keeps two concurrent sends from writing to the same temp file.
            string tmp = Path.Combine(dir, "tmp-" + Guid.NewGuid().ToString("N") + ".part");
            File.WriteAllText(tmp, Json.Ser(req), new UTF8Encoding(false));
            // Ticks padded to 20 digits make the request names sort by time as plain strings, and
            // the 6-character suffix keeps names apart when two sends share a tick.
            File.Move(tmp, Path.Combine(Dir, "req-" + DateTime.UtcNow.Ticks.ToString("D20")
                                           + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json"));
        }

        /// <summary>Make sure an agent is running, starting one if not.</summary>
        public static string EnsureRunning()
        {
            // Any process with this name counts as running, so one found here is never started
            // again, and a null return means nothing is wrong.
            if (Process.GetProcessesByName("LorraVel-Operator").Length > 0) return null;
            string exe = Connect.OperatorExe;
            if (!File.Exists(exe))
                return "The LorraVel Operator is not installed. Run the LorraVel setup again (www.vendor.example/shop/).";
            // Started with "--background" from its own folder, so relative paths inside the agent
            // resolve against its install directory.
            Process.Start(new ProcessStartInfo(exe, "--background")
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = true
            });
            return null;
        }

        /// <summary>Read whole events that arrived after the given byte offset.
        /// Only complete (newline-terminated) lines are consumed, so a partly
        /// written event is seen next time round instead of lost.</summary>
        public static List<Dictionary<string, object>> Read(ref long offset)
        {
            var list = new List<Dictionary<string, object>>();
            string file = Path.Combine(Dir, "events.jsonl");
            if (!File.Exists(file)) return list;
            // Opened with ReadWrite and Delete sharing so the agent can keep appending to, or
            // remove, the log while it is being read here.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file shorter than the saved offset has been truncated or replaced, so reading
                // starts again from the beginning.
                if (fs.Length < offset) offset = 0; // the bridge was emptied
                fs.Seek(offset, SeekOrigin.Begin);
                // Only the bytes present at open time are read. Anything appended afterwards is
                // picked up on the next call.
                var bytes = new byte[fs.Length - offset];
                int got = 0;
                while (got < bytes.Length)
                {
                    int n = fs.Read(bytes, got, bytes.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                // Searches backward from the last byte actually read. With got at zero the start
                // index is clamped to 0, and the check below discards that case.
                int lastNl = Array.LastIndexOf(bytes, (byte)'\n', Math.Max(0, got - 1));
                if (got == 0 || lastNl < 0) return list;
                // Decoding stops after the final newline, so a multibyte character cut off by an
                // unfinished write is never decoded here.
                string text = Encoding.UTF8.GetString(bytes, 0, lastNl + 1);
                foreach (string line in text.Split('\n'))
                {
                    // Blank lines, including the empty piece after the final newline, are skipped.
                    if (line.Trim().Length == 0) continue;
                    // A line that fails to parse is dropped silently, and the offset still moves
                    // past it, so it is never retried.
                    try { list.Add(Json.Obj(line)); } catch { }
                }
                // The offset only moves past whole lines. For example, with 100 bytes read and the
                // last newline at index 89, the offset grows by 90 and the 10 trailing bytes are
                // read again next time.
                offset += lastNl + 1;
            }
            return list;
        }
    }

    /// <summary>
    /// The small bar a running Operator shows at the edge of the user's
    /// screen. Its own tiny always-on-top form, not the task pane.
    /// </summary>
    internal class OperatorBar : Form
    {
        /// <summary>
        /// These events are raised on the UI thread from button clicks. A handler left unset is
        /// skipped.
        /// </summary>
        public event Action Stopped;
        public event Action Paused;
        /// <summary>Raised when the user asks to see the task pane.</summary>
        public event Action ShowPanelClicked;
        /// <summary>The user adds information to the running goal, any time.</summary>
        public event Action<string> Note;

        /// <summary>The bar currently open, if any.</summary>
        public static OperatorBar Active;

        readonly Label status = new Label();
        readonly Pill pause = new Pill("Pause", false);
        readonly Pill stop = new Pill("Stop", false);
        readonly Pill info = new Pill("+ Add info", false);
        readonly Pill panel = new Pill("Show panel", false);

        public OperatorBar()
        {
            var purple = RibbonBar.OpCol[0];
            var soft = RibbonBar.OpCol[1];
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = soft;
            Size = new Size(640, 44);
            Font = UI.F(9f);

            var title = new Label { Text = "LorraVel Operator", ForeColor = Color.White,
                                    Font = UI.F(9f, FontStyle.Bold), AutoSize = true,
                                    Location = new Point(12, 13), BackColor = soft };
            status.ForeColor = Color.FromArgb(232, 224, 246);
            status.BackColor = soft;
            status.AutoEllipsis = true;
            status.Location = new Point(140, 13);
            status.Size = new Size(170, 20);
            status.Text = "Starting…";

            // The buttons anchored to the right edge, each sized to its own
            // label, status takes whatever's left over.
            int x = Width - 8;
            // Laid out from the right edge leftward, so stop ends up rightmost, and x finishes at
            // the left edge of the leftmost button.
            foreach (var p in new[] { stop, pause, info, panel })
            {
                p.Fill = p == stop ? Color.White : purple;
                p.Fore = p == stop ? soft : Color.White;
                p.HoverFill = p == stop ? Color.FromArgb(238, 234, 246) : Color.FromArgb(142, 99, 210);
                p.Font = UI.F(8.5f, FontStyle.Bold);
                p.Fit();
                p.Height = 26;
                x -= p.Width + 6;
                p.Location = new Point(x, 9);
            }
            // 146 is the status label's left edge of 140 plus a 6px gap. The label never shrinks
            // below 80, even if that makes it overlap the buttons.
            status.Width = Math.Max(80, x - 146);
            stop.Click += delegate { if (Stopped != null) Stopped(); };
            pause.Click += delegate { if (Paused != null) Paused(); };
            panel.Click += delegate { if (ShowPanelClicked != null) ShowPanelClicked(); };
            // The user can add something to the job whenever they like,
            // whether or not the Operator has asked.
            info.Click += delegate
            {
                string t = OperatorDialogs.AskText("Tell the Operator more",
                    "Add information to this job. The Operator reads it before its next step.", "Send");
                // An empty or cancelled note raises nothing.
                if (!string.IsNullOrEmpty(t) && Note != null) Note(t);
            };

            Controls.AddRange(new Control[] { title, status, stop, pause, info, panel });
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Placed at the bottom-right of the primary screen's working area, 12px in from both
            // edges.
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // no activation + tool window: the bar must never take
                // the focus off the document the Operator is working on.
                cp.ExStyle |= 0x8000000 | 0x80;
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Active = this;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (ReferenceEquals(Active, this)) Active = null;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Newlines are turned into spaces because the status is a single-line label with an
        /// ellipsis.
        /// </summary>
        public void SetStatus(string t) { status.Text = (t ?? "").Replace("\n", " "); }
        /// <summary>
        /// Pause state is read back from the button caption, so that caption and SetPaused must
        /// stay in step.
        /// </summary>
        public bool IsPaused { get { return pause.Text == "Resume"; } }
        /// <summary>
        /// Fit resizes the button to its new caption; the buttons left of stop then move by the
        /// change, so the pause button keeps its 6px gap before stop.
        /// </summary>
        public void SetPaused(bool on)
        {
            int grow = -pause.Width;
            pause.Text = on ? "Resume" : "Pause"; pause.Fit();
            grow += pause.Width;
            foreach (var p in new[] { pause, info, panel }) p.Left -= grow;
            status.Width -= grow;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var pen = new Pen(RibbonBar.OpCol[0], 2f))
                e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
        }
    }

    /// <summary>Modal dialogs for the Operator — a yes/no the agent asks,
    /// and a free-text box the user answers it with.</summary>
    internal static class OperatorDialogs
    {
        /// <summary>
        /// Only one dialog is tracked. Show sets it and clears it afterwards only if it still
        /// refers to the same form.
        /// </summary>
        static Form open;

        /// <summary>Close any dialog still open, so one left over from an
        /// earlier step doesn't sit around once the job has moved on.</summary>
        public static void CloseOpen()
        {
            var f = open;
            if (f == null) return;
            // Close can fail on a form that is already disposed. The error is ignored because
            // there is nothing left to close.
            try { f.Close(); } catch { }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnableWindow(IntPtr hWnd, bool enable);

        // A modal dialog disables the other windows, the bar included, which
        // kills clicks on Stop/Pause/Add-info too. So the bar is re-enabled
        // the moment the dialog is shown — you can answer the dialog, or
        // still reach for the bar.
        static void Show(Form f)
        {
            // Runs once the dialog is visible, after ShowDialog has disabled the owner windows, so
            // the bar is re-enabled after that change rather than before it.
            f.Shown += delegate { var b = OperatorBar.Active; if (b != null && !b.IsDisposed) EnableWindow(b.Handle, true); };
            open = f;
            // ShowDialog blocks until the form closes, so "open" is reset in the finally block
            // even if showing throws.
            try { f.ShowDialog(); } finally { if (ReferenceEquals(open, f)) open = null; }
        }

        /// <summary>"Yes, go ahead" / "No, don't" — what the Operator asks before
        /// an action that needs approval.</summary>
        public static string Ask(string question, bool approval)
        {
            // Without an approval to give, the question gets a free-text answer.
            if (!approval)
            {
                string note = AskText("LorraVel Operator needs some information", question, "Send answer");
                // Cancelling or sending empty text becomes an explicit refusal the agent can read.
                return string.IsNullOrEmpty(note) ? "No answer - do not proceed with that step." : note;
            }
            using (var f = Dialog("LorraVel Operator: may I go ahead?", 460, 230))
            {
                var label = new Label { Text = question, Left = 16, Top = 14, Width = 420, Height = 120,
                                        ForeColor = UI.Ink };
                var yes = new Pill("Yes, go ahead", true)
                    { Left = 300, Top = 146, Width = 136,
                      Fill = RibbonBar.OpCol[0], HoverFill = RibbonBar.OpCol[1] };
                var no = new Pill("No, don't", false) { Left = 196, Top = 146, Width = 96 };
                // Closing the window any way other than through Yes counts as a refusal.
                string answer = "No - do not do that.";
                yes.Click += delegate { answer = "Yes, approved."; f.Close(); };
                no.Click += delegate { f.Close(); };
                f.Controls.AddRange(new Control[] { label, yes, no });
                Show(f);
                return answer;
            }
        }

        /// <summary>A small free-text box — used for the Operator's questions
        /// and for "+ Add info" on the bar.</summary>
        public static string AskText(string title, string prompt, string button)
        {
            using (var f = Dialog(title, 480, 290))
            {
                var label = new Label { Text = prompt, Left = 16, Top = 12, Width = 440, Height = 70,
                                        ForeColor = UI.Ink };
                var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
                                        Left = 16, Top = 86, Width = 440, Height = 110 };
                var send = new Pill(button, true)
                    { Left = 316, Top = 206, Width = 140, Fill = RibbonBar.OpCol[0], HoverFill = RibbonBar.OpCol[1] };
                var cancel = new Pill("Cancel", false) { Left = 226, Top = 206, Width = 82 };
                bool sent = false;
                send.Click += delegate { sent = true; f.Close(); };
                cancel.Click += delegate { f.Close(); };
                box.KeyDown += delegate (object s, KeyEventArgs e)
                {
                    // Ctrl+Enter sends. A plain Enter still adds a newline in the multiline box.
                    if (e.KeyCode == Keys.Return && e.Control) { e.SuppressKeyPress = true; sent = true; f.Close(); }
                };
                f.Controls.AddRange(new Control[] { label, box, send, cancel });
                f.Shown += delegate { box.Focus(); };
                Show(f);
                // Null means cancelled, and an empty string means the user sent nothing but
                // spaces. Callers treat both as no answer.
                return sent ? box.Text.Trim() : null;
            }
        }

        static Form Dialog(string title, int w, int h)
        {
            return new Form {
                Text = title, Width = w, Height = h,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false, TopMost = true,
                ShowInTaskbar = true, BackColor = Color.White, Font = UI.F(9.5f) };
        }
    }
}
