// Stand-in for PowerPoint's main window: shows the active presentation, the add-in's ribbon tab and backstage,
// and has PowerPoint's own Open, Save (Ctrl+S) and Close commands.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Tools;

namespace PowerPointHost
{
    /// <summary>
    /// The PowerPoint window. Public members are safe to call from any thread (they run on the window's thread) and
    /// act as the user would.
    /// </summary>
    public partial class PowerPointWindow : Form
    {
        private readonly TextBox _slides = new TextBox { Name = "Slides", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, TabStop = false };
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private bool _showingError;

        public PowerPointWindow()
        {
            Text = "PowerPoint";
            Name = "PowerPoint";
            Size = new System.Drawing.Size(1100, 720);
            Application = new Microsoft.Office.Interop.PowerPoint.Application { SynchronizingObject = this };
            var file = new ToolStripMenuItem("&File") { Name = "FileMenu" };
            file.DropDownItems.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("&Open...", null, (s, e) => Guard(OpenWithDialog, "Open")) { Name = "FileOpen", ShortcutKeys = Keys.Control | Keys.O },
                new ToolStripMenuItem("&Save", null, (s, e) => Guard(() => SavePresentation(), "Save")) { Name = "FileSave", ShortcutKeys = Keys.Control | Keys.S },
                new ToolStripMenuItem("&Close", null, (s, e) => Guard(() => ClosePresentation(), "Close")) { Name = "FileClose" },
                new ToolStripSeparator(),
                new ToolStripMenuItem("&Backstage", null, (s, e) => ShowBackstage()) { Name = "FileBackstage", ShortcutKeys = Keys.Alt | Keys.F },
                new ToolStripMenuItem("E&xit", null, (s, e) => Close()) { Name = "FileExit" }
            });
            var menu = new MenuStrip { Name = "Menu" };
            menu.Items.Add(file);
            BuildBackstageFrame();
            Controls.Add(_slides);
            Controls.Add(_backstage);
            Controls.Add(_tabs);
            Controls.Add(menu);
            MainMenuStrip = menu;
            _timer.Tick += (s, e) => UpdateView();
            _timer.Start();
            var handle = Handle; // the window's thread runs the object model's calls from now on
        }

        /// <summary>PowerPoint's Application, as the add-in sees it.</summary>
        public Microsoft.Office.Interop.PowerPoint.Application Application { get; }

        /// <summary>The loaded add-in (ThisAddIn), or null.</summary>
        public AddInBase AddIn { get; private set; }

        /// <summary>Whether callback errors are shown in a message box (they are always written to stderr and kept in LastError).</summary>
        public bool ShowErrors { get; set; } = true;

        /// <summary>The last error a callback or command raised.</summary>
        public Exception LastError { get; private set; }

        /// <summary>Opens a presentation file and makes it active.</summary>
        public Presentation OpenPresentation(string path) => OnUi(() => Done(Application.Presentations.Open(path)));

        /// <summary>Creates a new presentation and makes it active.</summary>
        public Presentation NewPresentation() => OnUi(() => Done(Application.Presentations.Add()));

        /// <summary>
        /// PowerPoint's Save (Ctrl+S): runs the add-in's repurposed FileSave command; unless it cancels the default,
        /// saves the active presentation (asking for a path when it has none).
        /// </summary>
        /// <returns>true when PowerPoint saved the presentation itself</returns>
        public bool SavePresentation()
        {
            return OnUi(() =>
            {
                var pres = ActivePresentationOrNull();
                if (pres == null || (_fileSave != null && !_fileSave.Enabled))
                {
                    return false;
                }
                if (_fileSave != null)
                {
                    var args = new object[] { _fileSave, false };
                    Call((string)_fileSave.Element.Attribute("onAction"), false, args);
                    if ((bool)args[1])
                    {
                        return false;
                    }
                }
                if (string.IsNullOrEmpty(Path.GetDirectoryName(pres.FullName)))
                {
                    using (var dialog = new SaveFileDialog { FileName = pres.Name + ".pptx", Filter = "PowerPoint Presentation (*.pptx)|*.pptx" })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            return false;
                        }
                        pres.SaveAs(dialog.FileName);
                    }
                }
                else
                {
                    pres.Save();
                }
                return Done(true);
            });
        }

        /// <summary>Closes the active presentation as its window's Close does; false when the add-in cancelled.</summary>
        public bool ClosePresentation()
        {
            return OnUi(() => ActivePresentationOrNull() is Presentation pres && Done(Application.ClosePresentation(pres)));
        }

        /// <summary>Writes an error to stderr, keeps it in LastError and shows it (when ShowErrors is set).</summary>
        public void ReportError(Exception error, string during)
        {
            LastError = error;
            Console.Error.WriteLine("PowerPoint: error in {0}: {1}", during, error);
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => ShowError(error, during)));
            }
            else
            {
                ShowError(error, during);
            }
        }

        private void ShowError(Exception error, string during)
        {
            if (ShowErrors && !_showingError)
            {
                _showingError = true;
                try
                {
                    MessageBox.Show(this, string.Format("Error in {0}:\n{1}: {2}", during, error.GetType().Name, error.Message),
                        "PowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    _showingError = false;
                }
            }
        }

        // Runs a call on the window's thread; its exception is thrown as is (Mono's Invoke wraps it)
        internal T OnUi<T>(Func<T> call)
        {
            if (!InvokeRequired)
            {
                return call();
            }
            try
            {
                return (T)Invoke(call);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal void OnUi(Action call) => OnUi(() => { call(); return 0; });

        private T Done<T>(T result)
        {
            UpdateView();
            return result;
        }

        private void Guard(Action command, string name)
        {
            try
            {
                command();
            }
            catch (Exception e)
            {
                ReportError(e, name);
            }
        }

        private void OpenWithDialog()
        {
            using (var dialog = new OpenFileDialog { Filter = "Presentations (*.pptx;*.ppt;*.pptm)|*.pptx;*.ppt;*.pptm|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenPresentation(dialog.FileName);
                }
            }
        }

        private Presentation ActivePresentationOrNull()
        {
            return Application.Presentations.Count == 0 ? null : Application.ActivePresentation;
        }

        private object ActiveWindowOrNull()
        {
            return ActivePresentationOrNull() == null ? null : Application.ActiveWindow;
        }

        private void UpdateView()
        {
            var pres = ActivePresentationOrNull();
            string title = pres == null ? "PowerPoint" : pres.Name + " - PowerPoint";
            string text = string.Empty;
            if (pres != null)
            {
                var content = pres.Content;
                text = pres.FullName + Environment.NewLine + Environment.NewLine
                    + (content.Contains((byte)0) ? "(" + content.Length + " bytes)" : Encoding.UTF8.GetString(content));
            }
            if (Text != title)
            {
                Text = title;
            }
            if (_slides.Text != text)
            {
                _slides.Text = text;
                _slides.Select(0, 0);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            while (!e.Cancel && ActivePresentationOrNull() != null)
            {
                try
                {
                    e.Cancel = !Application.ClosePresentation(Application.ActivePresentation);
                }
                catch (Exception error)
                {
                    ReportError(error, "Close");
                    e.Cancel = true;
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            if (AddIn != null)
            {
                try
                {
                    AddInLoader.Call(AddIn, "OnShutdown");
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine("PowerPoint: error in the add-in's shutdown: {0}", error);
                }
            }
            base.OnFormClosed(e);
        }
    }
}
