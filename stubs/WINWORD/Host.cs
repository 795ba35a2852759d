// Stand-in for WINWORD.exe, the host program: a plain window that loads a COM add-in as Word does
// (ProgId Cynonix.WordAddin from the given assembly), shows the document's main text and comments,
// the add-in's ribbon buttons and context-menu items, and docks its task panes at the right.
// Start: WINWORD.exe <path of CynonixWord.dll> [document.docx|.txt]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Word
{
    public class RibbonControl
    {
        internal RibbonControl(string id) { Id = id; }
        public string Id { get; private set; }
        public object Context { get; internal set; }
        /// <summary>
        /// Always empty in this stub, unlike Office, where Tag gives the control's tag attribute
        /// from the ribbon XML.
        /// </summary>
        public string Tag { get { return ""; } }
    }

    // Word's COMAddIn: the add-in sets Object to what it offers outside callers.
    public class COMAddIn
    {
        public string ProgId { get { return "Cynonix.WordAddin"; } }
        /// <summary>
        /// Fixed at true and read-only here; in Office, Connect can be set and follows whether the
        /// add-in is loaded.
        /// </summary>
        public bool Connect { get { return true; } }
        public object Object { get; set; }
    }

    public class CustomTaskPane
    {
        readonly Host host;
        bool visible;
        internal CustomTaskPane(Host h, Control c, string title, object window) { host = h; ContentControl = c; Title = title; Window = window; }
        public Control ContentControl { get; private set; }
        public string Title { get; private set; }
        public object Window { get; private set; }
        public int DockPosition { get; set; }
        public int Width { get { return ContentControl.Width; } set { ContentControl.Width = value; } }
        public bool Visible { get { return visible; } set { visible = value; host.DockPane(this); } }
        public void Delete() { Visible = false; host.Controls.Remove(ContentControl); }
    }

    public class CTPFactory
    {
        readonly Host host;
        internal CTPFactory(Host h) { host = h; }
        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow = null)
        {
            // Looks the ProgId up among types already loaded in this process by their
            // ProgIdAttribute, rather than through the registry as Office does.
            var t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(x => ProgId(x) == CTPAxID);
            if (t == null) throw new COMException("Class not registered: " + CTPAxID, unchecked((int)0x80040154));
            return new CustomTaskPane(host, (Control)Activator.CreateInstance(t), CTPTitle, CTPParentWindow);
        }
        internal static string ProgId(Type t)
        {
            var a = t.GetCustomAttributes(typeof(ProgIdAttribute), false);
            return a.Length > 0 ? ((ProgIdAttribute)a[0]).Value : null;
        }
    }

    public class Host : Form
    {
        public readonly Application App = new Application();
        public readonly COMAddIn ComAddIn = new COMAddIn();
        public dynamic Addin { get; private set; }
        public string RibbonXml { get; private set; }
        readonly string dll;
        readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
            RightToLeft = RightToLeft.Yes, HideSelection = false, BackColor = Color.White, Font = new Font(FontFamily.GenericSerif, 13) };
        readonly ListBox comments = new ListBox { Dock = DockStyle.Bottom, Height = 120, RightToLeft = RightToLeft.Yes };
        readonly FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 76, RightToLeft = RightToLeft.Yes, BackColor = Color.FromArgb(240, 240, 240) };
        readonly ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };

        public Host(string addinDll, string document)
        {
            dll = addinDll;
            Text = "Word";
            ClientSize = new Size(1000, 640);
            Controls.AddRange(new Control[] { text, comments, ribbon });
            text.ContextMenu = null; text.ContextMenuStrip = menu;
            App.Selection.get = () => new[] { text.SelectionStart, text.SelectionStart + text.SelectionLength };
            App.Selection.set = (a, b) => { text.SelectionStart = a; text.SelectionLength = b - a; };
            if (document != null) Show(App.Open(document));
        }

        void Show(Document d)
        {
            Text = d.Name + " - Word";
            App.ActiveWindow.handle = () => Handle.ToInt32();
            d.Changed += () => { if (IsHandleCreated) BeginInvoke((Action)(() => Refresh(d))); };
            Refresh(d);
        }

        void Refresh(Document d)
        {
            int s = text.SelectionStart, n = text.SelectionLength;
            text.Text = d.Text(1).Replace('\r', '\n');
            text.SelectionStart = Math.Min(s, text.TextLength); text.SelectionLength = n;
            comments.Items.Clear();
            foreach (Comment c in d.Comments) comments.Items.Add(c.Author + ": " + c.Range.Text);
        }

        protected override void OnLoad(EventArgs e) { base.OnLoad(e); Connect(); }

        // Word's load of a COM add-in: OnConnection, the ribbon, the task-pane factory, start-up done.
        public void Connect()
        {
            var t = Assembly.LoadFrom(dll).GetTypes().First(x => CTPFactory.ProgId(x) == ComAddIn.ProgId);
            Addin = Activator.CreateInstance(t);
            Array custom = new object[0];
            Addin.OnConnection(App, 1, ComAddIn, ref custom);
            RibbonXml = Addin.GetCustomUI("Microsoft.Word.Document");
            Ribbon(XDocument.Parse(RibbonXml));
            Addin.CTPFactoryAvailable(new CTPFactory(this));
            Addin.OnStartupComplete(ref custom);
        }

        void Ribbon(XDocument ui)
        {
            var ns = ui.Root.Name.Namespace;
            foreach (var g in ui.Descendants(ns + "group"))
            {
                ribbon.Controls.Add(new Label { Text = (string)g.Attribute("label"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(8, 28, 8, 0) });
                foreach (var b in g.Elements(ns + "button"))
                {
                    var id = (string)b.Attribute("id");
                    var btn = new Button { Text = (string)b.Attribute("label"), AutoSize = true, Height = 64, TextImageRelation = TextImageRelation.ImageAboveText };
                    btn.Image = Image(b);
                    btn.Click += (s, e) => Press(id);
                    ribbon.Controls.Add(btn);
                }
            }
            // Only buttons inside groups and buttons of the ContextMenuText menu are shown; Word
            // also renders the other ribbon controls and menus, which are ignored here.
            foreach (var b in ui.Descendants(ns + "contextMenu").Where(m => (string)m.Attribute("idMso") == "ContextMenuText").Elements(ns + "button"))
            {
                var id = (string)b.Attribute("id");
                menu.Items.Add((string)b.Attribute("label"), Image(b), (s, e) => Press(id));
            }
        }

        Image Image(XElement b)
        {
            var get = (string)b.Attribute("getImage");
            if (get == null) return null;
            try { return ((object)Addin).GetType().GetMethod(get).Invoke(Addin, new object[] { new RibbonControl((string)b.Attribute("id")) }) as Image; }
            catch { return null; }
        }

        // A click on the ribbon button or menu item with this id: its onAction on the add-in.
        public void Press(string id)
        {
            var ui = XDocument.Parse(RibbonXml);
            var b = ui.Descendants().First(x => (string)x.Attribute("id") == id);
            var c = new RibbonControl(id);
            try { c.Context = App.ActiveWindow; } catch { }
            ((object)Addin).GetType().GetMethod((string)b.Attribute("onAction")).Invoke(Addin, new object[] { c });
        }

        internal void DockPane(CustomTaskPane p)
        {
            var c = p.ContentControl;
            // Only DockPosition 0 docks at the left; every other value, top, bottom and floating
            // included, docks at the right, whereas Word places the pane as the value says.
            if (c.Parent != this) { c.Dock = p.DockPosition == 0 ? DockStyle.Left : DockStyle.Right; Controls.Add(c); text.BringToFront(); ribbon.SendToBack(); }
            c.Visible = p.Visible;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Array custom = new object[0];
            try { Addin.OnBeginShutdown(ref custom); Addin.OnDisconnection(0, ref custom); } catch { }
            base.OnFormClosing(e);
        }

        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new Host(args[0], args.Length > 1 ? args[1] : null));
        }
    }
}
