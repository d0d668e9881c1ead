// Stand-in for Microsoft Office: the host's window, with the add-in's ribbon on top and the open
// document under it. Only what Office does for a COM add-in: connect it, ask for its ribbon XML,
// and call the callbacks that the XML names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using LorraVel.AI;

namespace Office
{
    public class HostWindow : Form
    {
        readonly Connect addin = new Connect();
        readonly Ribbon ribbon;
        readonly object app;

        public HostWindow(string host, object app, Control view)
        {
            this.app = app;
            Text = "Microsoft " + char.ToUpper(host[0]) + host.Substring(1) + " (stand-in)";
            Size = new Size(1000, 700);
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            ribbon = new Ribbon(addin);
            ribbon.Dock = DockStyle.Top;
            Controls.Add(ribbon);
            HandleCreated += (s, e) => ((dynamic)app).Hwnd = Handle.ToInt64();
            Load += (s, e) => Connect(host);
            FormClosed += (s, e) =>
            {
                Array custom = new object[0];
                addin.OnBeginShutdown(ref custom);
                addin.OnDisconnection(0, ref custom);
            };
        }

        void Connect(string host)
        {
            Array custom = new object[0];
            var inst = new AddIn();
            addin.OnConnection(app, 0, inst, ref custom);
            ribbon.Build(addin.GetCustomUI(host == "outlook" ? "Microsoft.Outlook.Explorer" : host == "word" ? "Microsoft.Word.Document" : "Microsoft.Excel.Workbook"));
            addin.OnStartupComplete(ref custom);
        }
    }

    /// <summary>The ribbon Office builds from the add-in's customUI XML, and what it passes to OnRibbonLoad.</summary>
    public class Ribbon : FlowLayoutPanel
    {
        readonly Connect addin;
        readonly Dictionary<string, Control> controls = new Dictionary<string, Control>();
        readonly Dictionary<string, XElement> elements = new Dictionary<string, XElement>();

        public Ribbon(Connect addin)
        {
            this.addin = addin;
            Height = 120;
            AutoScroll = true;
            WrapContents = false;
            BackColor = Color.FromArgb(243, 243, 243);
        }

        public void Build(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return;
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
            var ui = XDocument.Parse(xml).Root;
            foreach (var g in ui.Descendants(ns + "group"))
            {
                var box = new GroupBox { Text = (string)g.Attribute("label"), Height = 96 };
                // Buttons stand two to a column, as small ribbon buttons do.
                int x = 6, row = 0, width = 0;
                foreach (var e in g.Elements())
                {
                    var b = new Button { FlatStyle = FlatStyle.System };
                    string id = (string)e.Attribute("id");
                    if (e.Name == ns + "menu")
                    {
                        var menu = new ContextMenuStrip();
                        foreach (var item in e.Elements(ns + "button"))
                        {
                            var mi = new ToolStripMenuItem(Label(item));
                            var it = item;
                            mi.Click += (s, ev) => Action(it);
                            menu.Items.Add(mi);
                        }
                        b.Click += (s, ev) => menu.Show(b, new Point(0, b.Height));
                        b.Text = (string)e.Attribute("label") + " ▾";
                    }
                    else
                    {
                        var it = e;
                        b.Click += (s, ev) => Action(it);
                        b.Text = Label(e);
                    }
                    b.Name = id;
                    b.Size = new Size(TextRenderer.MeasureText(b.Text, b.Font).Width + 20, 28);
                    b.Location = new Point(x, 20 + row * 32);
                    width = Math.Max(width, b.Width);
                    if (++row == 2) { x += width + 4; row = 0; width = 0; }
                    controls[id] = b;
                    elements[id] = e;
                    box.Controls.Add(b);
                }
                box.Width = x + width + 6;
                string visible = (string)g.Attribute("getVisible");
                if (visible != null) box.Visible = (bool)Call(visible, g);
                Controls.Add(box);
            }
            string onLoad = (string)ui.Attribute("onLoad");
            if (onLoad != null) addin.GetType().GetMethod(onLoad).Invoke(addin, new object[] { this });
        }

        /// <summary>Office reads the control's label again.</summary>
        public void InvalidateControl(string id)
        {
            Control c;
            // Only the label is read again in this stub, and a group's visibility never is; Office
            // calls all of an invalidated control's get callbacks again.
            if (controls.TryGetValue(id, out c)) c.Text = Label(elements[id]);
        }

        string Label(XElement e)
        {
            string get = (string)e.Attribute("getLabel");
            return get != null ? (string)Call(get, e) : (string)e.Attribute("label");
        }

        void Action(XElement e)
        {
            string on = (string)e.Attribute("onAction");
            if (on != null) Call(on, e);
        }

        object Call(string method, XElement e)
        {
            // A callback's exception is thrown on here and can end the window; Office instead
            // catches a failing callback and goes on, and shows it only when add-in interface
            // errors are set to be shown.
            try { return addin.GetType().GetMethod(method).Invoke(addin, new object[] { new RibbonControl((string)e.Attribute("id"), (string)e.Attribute("tag")) }); }
            catch (TargetInvocationException x) { throw x.InnerException; }
        }
    }

    /// <summary>The control a ribbon callback is given.</summary>
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
        public string Id { get; private set; }
        public string Tag { get; private set; }
        /// <summary>
        /// Context is always null in this stub, while in Office it gives the window the ribbon
        /// belongs to, such as the Explorer or document window.
        /// </summary>
        public object Context { get { return null; } }
    }
}
