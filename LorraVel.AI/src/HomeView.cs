using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LorraVel.AI {
    // The start screen: a greeting and one card per feature, each with its buttons.
    internal class HomeView : Panel {
        readonly Label greeting;
        readonly List<Feature> cards = new List<Feature>();

        public HomeView(string text) {
            AutoScroll = true;
            BackColor = UI.Bg;
            greeting = new Label { Text = text, ForeColor = UI.Navy, Font = UI.F(10f, FontStyle.Bold), BackColor = UI.Bg };
            Controls.Add(greeting);
            Resize += (s, e) => Relayout();
        }

        public Feature Add(string title, string text, Color[] colours) {
            var card = new Feature(title, text, colours);
            cards.Add(card);
            Controls.Add(card);
            Relayout();
            return card;
        }

        public void Relayout() {
            // Room is kept for the scroll bar, so the cards never need a horizontal one. The view's
            // own width is used: Mono's ClientSize still counts the scroll bar while it is shown.
            int width = Math.Max(160, Width - 20 - SystemInformation.VerticalScrollBarWidth);
            int y = 10 + AutoScrollPosition.Y;
            ChatView.Wrap(greeting, width);
            greeting.Location = new Point(10, y);
            y += greeting.Height + 10;
            foreach (var c in cards) {
                c.Width = width;
                c.Arrange();
                c.Location = new Point(10, y);
                y += c.Height + 10;
            }
        }

        // A feature card: its title in the feature's colour, what it does, and its buttons.
        internal class Feature : Card {
            readonly Label title, text;
            readonly Color[] colours;
            readonly List<Pill> buttons = new List<Pill>();

            public Feature(string name, string about, Color[] cols) {
                colours = cols;
                title = new Label { Text = name, AutoSize = true, ForeColor = cols[0], Font = UI.F(11f, FontStyle.Bold), BackColor = Color.White };
                text = new Label { Text = about, ForeColor = UI.Muted, Font = UI.F(9f), BackColor = Color.White };
                Controls.Add(title);
                Controls.Add(text);
            }

            public Pill AddButton(string label, Action action) {
                var b = new Pill(label, buttons.Count == 0) { Fill = buttons.Count == 0 ? colours[0] : Color.White, HoverFill = buttons.Count == 0 ? colours[1] : UI.Soft, Fore = buttons.Count == 0 ? Color.White : colours[1] };
                b.Click += (s, e) => action();
                buttons.Add(b);
                Controls.Add(b);
                return b;
            }

            // The buttons wrap onto as many lines as the card's width needs.
            internal void Arrange() {
                title.Location = new Point(14, 12);
                ChatView.Wrap(text, Width - 28);
                text.Location = new Point(14, title.Bottom + 4);
                int x = 14, y = text.Bottom + 10;
                foreach (var b in buttons) {
                    if (x > 14 && x + b.Width > Width - 14) { x = 14; y += b.Height + 6; }
                    b.Location = new Point(x, y);
                    x += b.Width + 6;
                }
                Height = (buttons.Count > 0 ? y + buttons[0].Height : y) + 14;
            }
        }
    }
}
