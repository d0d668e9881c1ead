using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorraVel.AI {
    // The conversation: one message under the other, each styled by who speaks, with its
    // action buttons underneath.
    internal class ChatView : Panel {
        public enum Kind { User, Ai, Step, Note, Error }

        public ChatView() {
            AutoScroll = true;
            BackColor = UI.Bg;
            Resize += (s, e) => Relayout();
            // Messages added while the panel stood aside are scrolled to when it comes back. Mono
            // keeps the scroll bar's value from before, so it is set back to the top and the scroll
            // range is worked out again first.
            VisibleChanged += (s, e) => { if (Visible && Controls.Count > 0) { VerticalScroll.Value = 0; PerformLayout(); ScrollControlIntoView(Controls[Controls.Count - 1]); } };
        }

        public void Add(Kind kind, string text, params Control[] actions) {
            var msg = new Label {
                Text = text ?? "",
                Padding = kind == Kind.Step ? new Padding(0) : new Padding(10, 7, 10, 7),
                Font = kind == Kind.Step ? UI.F(8.5f) : kind == Kind.Note ? UI.F(9f, FontStyle.Italic) : UI.F(9.5f),
                ForeColor = kind == Kind.Error ? UI.Warn : kind == Kind.Step || kind == Kind.Note ? UI.Muted : UI.Ink,
                BackColor = kind == Kind.User ? UI.Soft : kind == Kind.Ai ? Color.White : kind == Kind.Error ? UI.WarnBg : UI.Bg,
                Tag = kind
            };
            Controls.Add(msg);
            Control last = msg;
            if (actions != null && actions.Length > 0) {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = UI.Bg };
                row.Controls.AddRange(actions);
                Controls.Add(row);
                last = row;
            }
            Relayout();
            ScrollControlIntoView(last);
        }

        public void Clear() {
            foreach (Control c in Controls) c.Dispose();
            Controls.Clear();
            AutoScrollPosition = Point.Empty;
        }

        // Lays the messages out top to bottom at the current width; the user's own turns sit
        // on the right.
        void Relayout() {
            // Room is kept for the scroll bar, so the messages never need a horizontal one. The view's
            // own width is used: Mono's ClientSize still counts the scroll bar while it is shown.
            int room = Width - SystemInformation.VerticalScrollBarWidth;
            int width = Math.Max(120, room - 24);
            int y = 8 + AutoScrollPosition.Y;
            foreach (Control c in Controls) {
                var label = c as Label;
                if (label != null) Wrap(label, (Kind)c.Tag != Kind.Step ? width - 30 : width);
                bool mine = label != null && (Kind)c.Tag == Kind.User;
                c.Location = new Point(mine ? room - 12 - c.Width : 10, y);
                y += c.Height + (label != null && (Kind)c.Tag == Kind.Step ? 2 : 8);
            }
        }

        // Sizes a label to its text wrapped at most width wide.
        internal static void Wrap(Label l, int width) {
            var size = TextRenderer.MeasureText(l.Text, l.Font, new Size(width - l.Padding.Horizontal, 0), TextFormatFlags.WordBreak);
            // Some room to spare: Mono draws no line that its glyphs (an emoji's fallback) overflow.
            l.Size = new Size(Math.Min(width, size.Width + l.Padding.Horizontal + 8), size.Height + l.Padding.Vertical + 6);
        }
    }
}
