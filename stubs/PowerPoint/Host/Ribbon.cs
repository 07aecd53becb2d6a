// Stand-in for PowerPoint's ribbon and backstage: renders an add-in's customUI XML with plain WinForms controls
// and calls the named callbacks by reflection with Office's signatures.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace PowerPointHost
{
    /// <summary>A rendered customUI element; callbacks get it as their IRibbonControl. Its state is the one last rendered.</summary>
    public sealed class RibbonItem : IRibbonControl
    {
        private readonly Func<object> _context;

        internal RibbonItem(XElement element, RibbonItem parent, bool inBackstage, Func<object> context)
        {
            Element = element;
            Parent = parent;
            InBackstage = inBackstage;
            _context = context;
            Id = (string)element.Attribute("id") ?? ((string)element.Attribute("idQ"))?.Split(':').Last() ?? (string)element.Attribute("idMso");
        }

        public string Id { get; }

        public string Tag => (string)Element.Attribute("tag");

        /// <summary>The active presentation's DocumentWindow.</summary>
        public object Context => _context();

        /// <summary>The element's name: button, toggleButton, checkBox, dropDown, menu, group, tab, …</summary>
        public string Kind => Element.Name.LocalName;

        public XElement Element { get; }

        public RibbonItem Parent { get; }

        public bool InBackstage { get; }

        /// <summary>The control showing it, named with the id (a ribbon tab is a TabPage, a backstage tab its button).</summary>
        public Control Control { get; internal set; }

        public string Label { get; internal set; }

        public string Screentip { get; internal set; }

        public string Supertip { get; internal set; }

        public string Text { get; internal set; }

        public Image Image { get; internal set; }

        public bool Visible { get; internal set; } = true;

        public bool Enabled { get; internal set; } = true;

        public bool Pressed { get; internal set; }

        public IList<string> ItemLabels { get; internal set; } = new List<string>();

        public IList<string> ItemIds { get; internal set; } = new List<string>();

        public int SelectedIndex { get; internal set; } = -1;

        /// <summary>Visible and enabled, and so is every element holding it.</summary>
        public bool Shown => Visible && Enabled && (Parent?.Shown ?? true);

        internal Label Header { get; set; }

        internal Control Body { get; set; }

        public override string ToString() => Kind + " " + Id;
    }

    public partial class PowerPointWindow
    {
        private readonly TabControl _tabs = new TabControl { Name = "Ribbon", Dock = DockStyle.Top, Height = 160 };
        private readonly Panel _backstage = new Panel { Name = "Backstage", Dock = DockStyle.Fill, Visible = false };
        private readonly FlowLayoutPanel _backstageNav = new FlowLayoutPanel
        {
            Name = "BackstageNavigation", Dock = DockStyle.Left, Width = 180, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Color.FromArgb(0xB7, 0x47, 0x2A)
        };
        private readonly Panel _backstagePage = new Panel { Name = "BackstagePage", Dock = DockStyle.Fill, AutoScroll = true };
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        private readonly HashSet<string> _shownGetterErrors = new HashSet<string>();
        private readonly ToolTip _tips = new ToolTip();
        private IRibbonExtensibility _ribbon;
        private XElement _backstageElement;
        private RibbonItem _fileSave;
        private bool _refreshing;
        private int _refreshQueued;

        /// <summary>The rendered customUI elements, in document order.</summary>
        public IReadOnlyList<RibbonItem> RibbonItems => OnUi(() => _items.ToList());

        public bool BackstageVisible => OnUi(() => _backstage.Visible);

        /// <summary>The rendered element with this id, or null.</summary>
        public RibbonItem GetItem(string id) => OnUi(() => _items.LastOrDefault(i => i.Id == id));

        /// <summary>The control rendered for this id (its Name is the id), or null.</summary>
        public Control GetControl(string id) => GetItem(id)?.Control;

        /// <summary>Calls the get-callbacks again for what is on screen, as IRibbonUI.Invalidate does, but now.</summary>
        public void RefreshRibbon() => OnUi(RefreshAll);

        /// <summary>
        /// Clicks a control as the user would (it must be shown and enabled, and a backstage one needs the backstage
        /// open): a button or hyperlink calls onAction, a check box or toggle button flips and calls onAction with
        /// its new state, a menu opens or closes, a backstage tab is selected.
        /// </summary>
        public void ClickControl(string id)
        {
            OnUi(() =>
            {
                var item = Reachable(id);
                if (item.Control is CheckBox box)
                {
                    box.Checked = !box.Checked;
                }
                else if (item.Kind == "tab" && item.InBackstage)
                {
                    SelectBackstageTab(item);
                }
                else
                {
                    Act(item);
                }
            });
        }

        /// <summary>Selects an entry of a drop-down as the user would; calls onAction(control, itemId, index).</summary>
        public void SelectItem(string id, int index)
        {
            OnUi(() => ((ComboBox)Reachable(id).Control).SelectedIndex = index);
        }

        /// <summary>Opens the backstage (File): calls its onShow, renders it and selects a tab (the first by default).</summary>
        public void ShowBackstage(string tabId = null)
        {
            OnUi(() =>
            {
                HideFlyouts();
                if (!_backstage.Visible)
                {
                    _tabs.Visible = _slides.Visible = false;
                    _backstage.Visible = true;
                    _backstage.BringToFront();
                    Call((string)_backstageElement?.Attribute("onShow"), false, ActiveWindowOrNull());
                }
                // Every shown getter is called again each time the backstage opens here, whereas
                // Office calls a getter once and keeps its value until the control is invalidated.
                RefreshAll();
                var tab = tabId != null ? GetItem(tabId)
                    : _items.FirstOrDefault(i => i.InBackstage && i.Parent == null && i.Kind == "tab" && i.Visible);
                if (tab != null)
                {
                    SelectBackstageTab(tab);
                }
            });
        }

        /// <summary>Leaves the backstage (its Back button); calls its onHide.</summary>
        public void HideBackstage()
        {
            OnUi(() =>
            {
                if (_backstage.Visible)
                {
                    HideFlyouts();
                    _backstage.Visible = false;
                    _tabs.Visible = _slides.Visible = true;
                    Call((string)_backstageElement?.Attribute("onHide"), false, ActiveWindowOrNull());
                }
            });
        }

        internal void AttachAddIn(AddInBase addIn, IRibbonExtensibility ribbon)
        {
            OnUi(() =>
            {
                AddIn = addIn;
                _ribbon = ribbon;
                string xml = null;
                try
                {
                    xml = ribbon?.GetCustomUI(AddInLoader.RibbonId);
                }
                catch (Exception e)
                {
                    ReportError(e, "GetCustomUI");
                }
                if (string.IsNullOrEmpty(xml))
                {
                    return;
                }
                // Office checks customUI against its schema and namespace and loads none of a
                // customization that fails that check. This stub only parses the XML, matches
                // elements by their local names and passes over elements it does not know.
                var root = XElement.Parse(xml);
                foreach (var part in root.Elements())
                {
                    switch (part.Name.LocalName)
                    {
                        case "commands":
                            foreach (var command in part.Elements())
                            {
                                var item = Register(command, null, false);
                                _fileSave = item.Id == "FileSave" ? item : _fileSave;
                            }
                            break;
                        case "ribbon":
                            foreach (var tab in part.Elements().Where(e => e.Name.LocalName == "tabs").SelectMany(e => e.Elements()))
                            {
                                var item = Register(tab, null, false);
                                var page = new TabPage { AutoScroll = true };
                                item.Body = Flow(FlowDirection.LeftToRight);
                                page.Controls.Add(item.Body);
                                Named(item, page);
                                _tabs.TabPages.Add(page);
                                BuildChildren(item, item.Body);
                            }
                            break;
                        case "backstage":
                            _backstageElement = part;
                            foreach (var element in part.Elements())
                            {
                                var item = Register(element, null, true);
                                if (item.Kind != "tab")
                                {
                                    _backstageNav.Controls.Add(Build(item));
                                    continue;
                                }
                                var nav = new Button { Width = 170, Height = 36, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };
                                nav.Click += (s, e) => SelectBackstageTab(item);
                                item.Body = Flow(FlowDirection.LeftToRight);
                                item.Body.Visible = false;
                                _backstagePage.Controls.Add(item.Body);
                                _backstageNav.Controls.Add(Named(item, nav));
                                BuildChildren(item, item.Body);
                            }
                            break;
                    }
                }
                Call((string)root.Attribute("onLoad"), false, new RibbonUI(this));
                QueueRefresh(null);
            });
        }

        private void BuildBackstageFrame()
        {
            var back = new Button { Name = "BackstageBack", Text = "\u2190 Back", Width = 170, Height = 36, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            back.Click += (s, e) => HideBackstage();
            _backstageNav.Controls.Add(back);
            _backstage.Controls.Add(_backstagePage);
            _backstage.Controls.Add(_backstageNav);
        }

        private RibbonItem Register(XElement element, RibbonItem parent, bool inBackstage)
        {
            var item = new RibbonItem(element, parent, inBackstage, ActiveWindowOrNull);
            _items.Add(item);
            return item;
        }

        private static Control Named(RibbonItem item, Control control)
        {
            control.Name = control.AccessibleName = item.Id ?? item.Kind;
            item.Control = control;
            return control;
        }

        private static FlowLayoutPanel Flow(FlowDirection direction)
        {
            return new FlowLayoutPanel { FlowDirection = direction, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(3) };
        }

        private void BuildChildren(RibbonItem parent, Control host)
        {
            foreach (var element in parent.Element.Elements().Where(e => e.Name.LocalName != "item"))
            {
                host.Controls.Add(Build(Register(element, parent, parent.InBackstage)));
            }
        }

        private Control Build(RibbonItem item)
        {
            var element = item.Element;
            switch (item.Kind)
            {
                case "button":
                    var button = new Button { AutoSize = true, MinimumSize = new Size(0, 28) };
                    button.Click += (s, e) => Act(item);
                    return Named(item, button);
                case "hyperlink":
                    var link = new LinkLabel { AutoSize = true };
                    link.LinkClicked += (s, e) => Act(item);
                    return Named(item, link);
                case "toggleButton":
                case "checkBox":
                    var box = new CheckBox { AutoSize = true, Appearance = item.Kind == "checkBox" ? Appearance.Normal : Appearance.Button };
                    box.CheckedChanged += (s, e) => { if (!_refreshing) Act(item); };
                    return Named(item, box);
                case "dropDown":
                case "comboBox":
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                    combo.SelectedIndexChanged += (s, e) => { if (!_refreshing) Act(item); };
                    return Named(item, combo);
                case "editBox":
                    var edit = new TextBox { Width = 200 };
                    edit.Validated += (s, e) => Act(item);
                    return Named(item, edit);
                case "labelControl":
                    return Named(item, new Label { AutoSize = true, MaximumSize = new Size(500, 0) });
                case "imageControl":
                    return Named(item, new PictureBox { Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom });
                case "separator":
                case "menuSeparator":
                    bool across = (item.Parent?.Body as FlowLayoutPanel)?.FlowDirection == FlowDirection.LeftToRight;
                    return Named(item, new Label { AutoSize = false, BorderStyle = BorderStyle.Fixed3D, Size = across ? new Size(2, 64) : new Size(220, 2) });
                case "menu":
                case "dynamicMenu":
                    var menu = new Button { AutoSize = true, MinimumSize = new Size(0, 28) };
                    menu.Click += (s, e) => Act(item);
                    var items = Flow(FlowDirection.TopDown);
                    items.BorderStyle = BorderStyle.FixedSingle;
                    items.BackColor = SystemColors.Window;
                    items.Visible = false;
                    items.Name = (item.Id ?? item.Kind) + "_Items";
                    item.Body = items;
                    Controls.Add(items);
                    BuildChildren(item, item.Body);
                    return Named(item, menu);
            }
            // containers: groups and other labelled ones get a frame and a header; the rest just lay out their children
            var layout = (string)element.Attribute("layoutChildren") ?? (string)element.Attribute("boxStyle");
            bool acrossRibbon = !item.InBackstage && item.Kind == "group" || item.Kind == "buttonGroup" || item.Kind == "splitButton" || layout == "horizontal";
            item.Body = Flow(acrossRibbon ? FlowDirection.LeftToRight : FlowDirection.TopDown);
            BuildChildren(item, item.Body);
            if (!(new[] { "group", "groupBox", "category", "task" }.Contains(item.Kind) || element.Attribute("label") != null || element.Attribute("getLabel") != null))
            {
                return Named(item, item.Body);
            }
            var frame = Flow(FlowDirection.TopDown);
            frame.BorderStyle = BorderStyle.FixedSingle;
            frame.Margin = new Padding(4);
            item.Header = new Label { AutoSize = true, Font = new Font(Font, item.InBackstage ? FontStyle.Bold : FontStyle.Regular), ForeColor = item.InBackstage ? SystemColors.ControlText : SystemColors.GrayText };
            frame.Controls.AddRange(item.InBackstage ? new Control[] { item.Header, item.Body } : new Control[] { item.Body, item.Header });
            return Named(item, frame);
        }

        private RibbonItem Reachable(string id)
        {
            var item = _items.LastOrDefault(i => i.Id == id) ?? throw new ArgumentException("There is no ribbon control " + id);
            if (!item.Shown || (item.InBackstage && !_backstage.Visible))
            {
                throw new InvalidOperationException("The ribbon control " + id + " is not shown and enabled");
            }
            return item;
        }

        private void Act(RibbonItem item)
        {
            string action = (string)item.Element.Attribute("onAction");
            switch (item.Kind)
            {
                case "menu":
                case "dynamicMenu":
                    ToggleMenu(item);
                    return;
                case "toggleButton":
                case "checkBox":
                    HideFlyouts();
                    item.Pressed = ((CheckBox)item.Control).Checked;
                    Call(action, false, item, item.Pressed);
                    return;
                case "dropDown":
                    int index = item.SelectedIndex = ((ComboBox)item.Control).SelectedIndex;
                    Call(action, false, item, index >= 0 && index < item.ItemIds.Count ? item.ItemIds[index] : null, index);
                    return;
                case "comboBox":
                case "editBox":
                    item.Text = item.Control.Text;
                    Call((string)item.Element.Attribute("onChange"), false, item, item.Text);
                    return;
                default:
                    HideFlyouts();
                    Call(action, false, item);
                    return;
            }
        }

        private void ToggleMenu(RibbonItem menu)
        {
            bool open = menu.Body.Visible;
            HideFlyouts();
            if (open)
            {
                return;
            }
            string getContent = (string)menu.Element.Attribute("getContent");
            // getContent runs every time the menu opens here. Office keeps a dynamic menu's
            // content until the menu is invalidated, unless invalidateContentOnDrop is true.
            if (getContent != null && Call(getContent, false, menu) is string xml && xml.Length > 0)
            {
                _items.RemoveAll(i => IsWithin(i, menu) && i != menu);
                menu.Body.Controls.Clear();
                foreach (var element in XElement.Parse(xml).Elements())
                {
                    menu.Body.Controls.Add(Build(Register(element, menu, menu.InBackstage)));
                }
            }
            foreach (var item in _items.Where(i => IsWithin(i, menu) && i != menu).ToList())
            {
                Refresh(item);
            }
            menu.Body.Location = PointToClient(menu.Control.PointToScreen(new Point(0, menu.Control.Height)));
            menu.Body.Visible = true;
            menu.Body.BringToFront();
        }

        private static bool IsWithin(RibbonItem item, RibbonItem ancestor)
        {
            for (; item != null; item = item.Parent)
            {
                if (item == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        private void HideFlyouts()
        {
            foreach (var menu in _items.Where(i => i.Kind.EndsWith("enu", StringComparison.Ordinal) && i.Body != null))
            {
                menu.Body.Visible = false;
            }
        }

        private void SelectBackstageTab(RibbonItem tab)
        {
            HideFlyouts();
            foreach (var item in _items.Where(i => i.InBackstage && i.Parent == null && i.Kind == "tab"))
            {
                item.Body.Visible = item == tab;
                item.Control.BackColor = item == tab ? Color.FromArgb(0x8F, 0x30, 0x18) : Color.Transparent;
            }
        }

        private void QueueRefresh(string id)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                if (id == null)
                {
                    if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
                    {
                        BeginInvoke((Action)RefreshAll);
                    }
                }
                else
                {
                    BeginInvoke((Action)(() => _items.Where(i => i.Id == id && (!i.InBackstage || _backstage.Visible)).ToList().ForEach(Refresh)));
                }
            }
            catch (InvalidOperationException)
            {
                // the window is closing
            }
        }

        // Like Office, only what can be seen is asked for: nothing under a hidden element, the backstage only when open.
        private void RefreshAll()
        {
            Interlocked.Exchange(ref _refreshQueued, 0);
            foreach (var item in _items.ToList())
            {
                bool parentsVisible = true;
                for (var parent = item.Parent; parent != null; parent = parent.Parent)
                {
                    parentsVisible &= parent.Visible;
                }
                if (parentsVisible && (!item.InBackstage || _backstage.Visible))
                {
                    Refresh(item);
                }
            }
            UpdateView();
        }

        private void Refresh(RibbonItem item)
        {
            var element = item.Element;
            item.Label = Get(item, "label");
            item.Visible = Flag(item, "visible", true);
            item.Enabled = Flag(item, "enabled", true);
            item.Screentip = Get(item, "screentip");
            item.Supertip = Get(item, "supertip");
            if (element.Attribute("getImage") != null)
            {
                // Only an Image result is shown here. Office also accepts an IPictureDisp from
                // getImage and draws static image and imageMso attributes, which this stub leaves
                // blank.
                item.Image = Call((string)element.Attribute("getImage"), true, item) as Image;
            }
            switch (item.Kind)
            {
                case "toggleButton":
                case "checkBox":
                    item.Pressed = Flag(item, "pressed", false);
                    break;
                case "editBox":
                case "comboBox":
                    item.Text = Get(item, "text");
                    break;
            }
            if (item.Kind == "dropDown" || item.Kind == "comboBox")
            {
                var labels = new List<string>();
                var ids = new List<string>();
                foreach (var entry in element.Elements().Where(e => e.Name.LocalName == "item"))
                {
                    ids.Add((string)entry.Attribute("id"));
                    labels.Add((string)entry.Attribute("label"));
                }
                int count = element.Attribute("getItemCount") == null ? 0 : Call((string)element.Attribute("getItemCount"), true, item) as int? ?? 0;
                for (int i = 0; i < count; i++)
                {
                    labels.Add(Call((string)element.Attribute("getItemLabel"), true, item, i) as string);
                    ids.Add(element.Attribute("getItemID") == null ? "__id" + i : Call((string)element.Attribute("getItemID"), true, item, i) as string);
                }
                item.ItemLabels = labels;
                item.ItemIds = ids;
                if (element.Attribute("getSelectedItemIndex") != null)
                {
                    item.SelectedIndex = Call((string)element.Attribute("getSelectedItemIndex"), true, item) as int? ?? -1;
                }
                else if (element.Attribute("getSelectedItemID") != null)
                {
                    item.SelectedIndex = ids.IndexOf(Call((string)element.Attribute("getSelectedItemID"), true, item) as string);
                }
            }
            Apply(item);
        }

        private void Apply(RibbonItem item)
        {
            var control = item.Control;
            if (control == null)
            {
                return;
            }
            _refreshing = true;
            try
            {
                string label = item.Label ?? (item.Kind == "tab" ? item.Id : string.Empty);
                switch (control)
                {
                    case TabPage page:
                        page.Text = label;
                        break;
                    case CheckBox box:
                        box.Text = label;
                        box.Checked = item.Pressed;
                        SetImage(box, item);
                        break;
                    case ComboBox combo:
                        if (!combo.Items.Cast<string>().SequenceEqual(item.ItemLabels.Select(l => l ?? string.Empty)))
                        {
                            combo.Items.Clear();
                            combo.Items.AddRange(item.ItemLabels.Select(l => (object)(l ?? string.Empty)).ToArray());
                        }
                        combo.SelectedIndex = item.SelectedIndex < combo.Items.Count ? item.SelectedIndex : -1;
                        break;
                    case TextBox text:
                        text.Text = item.Text ?? string.Empty;
                        break;
                    case PictureBox picture:
                        picture.Image = item.Image;
                        break;
                    case ButtonBase button:
                        button.Text = label + (item.Kind.EndsWith("enu", StringComparison.Ordinal) ? " \u25BE" : string.Empty);
                        SetImage(button, item);
                        break;
                    case Label text when item.Kind == "labelControl" || item.Kind == "hyperlink":
                        text.Text = label;
                        break;
                }
                if (item.Header != null)
                {
                    item.Header.Text = label;
                }
                if (!(control is TabPage))
                {
                    control.Visible = item.Visible;
                }
                control.Enabled = item.Enabled;
                _tips.SetToolTip(control, string.Join(Environment.NewLine, new[] { item.Screentip, item.Supertip }.Where(t => !string.IsNullOrEmpty(t))));
            }
            finally
            {
                _refreshing = false;
            }
        }

        private static void SetImage(ButtonBase button, RibbonItem item)
        {
            bool large = (string)item.Element.Attribute("size") == "large" || (string)item.Element.Attribute("style") == "large";
            var shown = button.Image;
            button.Image = item.Image == null ? null : new Bitmap(item.Image, large ? new Size(32, 32) : new Size(16, 16));
            shown?.Dispose();
            button.TextImageRelation = large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
        }

        // A text attribute: from its get-callback when the XML names one, else the static attribute.
        private string Get(RibbonItem item, string attribute)
        {
            string callback = (string)item.Element.Attribute("get" + char.ToUpperInvariant(attribute[0]) + attribute.Substring(1));
            return callback != null ? Call(callback, true, item) as string : (string)item.Element.Attribute(attribute);
        }

        private bool Flag(RibbonItem item, string attribute, bool otherwise)
        {
            string callback = (string)item.Element.Attribute("get" + char.ToUpperInvariant(attribute[0]) + attribute.Substring(1));
            object value = callback != null ? Call(callback, true, item) : (string)item.Element.Attribute(attribute);
            // bool.TryParse accepts only true or false, so a static 1 or 0, which Office's
            // customUI booleans allow, falls back to the default here.
            return value is bool flag ? flag : value is string text && bool.TryParse(text, out flag) ? flag : otherwise;
        }

        // Calls a callback of the add-in's ribbon by name; an error is reported (a getter's once), never thrown.
        private object Call(string name, bool getter, params object[] args)
        {
            if (string.IsNullOrEmpty(name) || _ribbon == null)
            {
                return null;
            }
            var method = _ribbon.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                if (method == null)
                {
                    throw new MissingMethodException(_ribbon.GetType().FullName, name);
                }
                return method.Invoke(_ribbon, args);
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                // Office shows callback errors only when its option to show add-in user interface
                // errors is on. This stub reports every failing action, and each getter error only
                // the first time, keeping later repeats in LastError.
                if (!getter || _shownGetterErrors.Add(name + error.Message))
                {
                    ReportError(error, "the ribbon callback " + name);
                }
                else
                {
                    LastError = error;
                }
                return null;
            }
        }

        /// <summary>Handed to onLoad: Invalidate re-renders on the window's thread.</summary>
        private sealed class RibbonUI : IRibbonUI
        {
            private readonly PowerPointWindow _window;

            public RibbonUI(PowerPointWindow window)
            {
                _window = window;
            }

            public void Invalidate() => _window.QueueRefresh(null);

            public void InvalidateControl(string ControlID) => _window.QueueRefresh(ControlID);
        }
    }
}
