// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): the application, its presentations
// and the events the add-in hooks. A presentation is its file on disk: the bytes read at open are kept, a change of
// the file on disk counts as an unsaved edit, Save writes the bytes back. Calls from other threads run on the
// host's UI thread, as PowerPoint's COM calls do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAlertLevel
    {
        ppAlertsNone = 1,
        ppAlertsAll = 2
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsDefault = 11
    }

    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);

    public delegate void EApplication_AfterNewPresentationEventHandler(Presentation Pres);

    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);

    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);

    public delegate void EApplication_PresentationBeforeCloseEventHandler(Presentation Pres, ref bool Cancel);

    /// <summary>PowerPoint itself.</summary>
    public class Application
    {
        private readonly object _lock = new object();
        private readonly List<Presentation> _open = new List<Presentation>();
        private Presentation _active;
        private int _untitled;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        /// <summary>"16.0", or the environment variable POWERPOINT_VERSION ("14.0" is PowerPoint 2010).</summary>
        public string Version
        {
            get
            {
                var version = Environment.GetEnvironmentVariable("POWERPOINT_VERSION");
                return string.IsNullOrEmpty(version) ? "16.0" : version;
            }
        }

        /// <summary>
        /// This value is only stored and nothing in this stub reads it, while PowerPoint holds back
        /// its alerts when it is set to ppAlertsNone.
        /// </summary>
        public PpAlertLevel DisplayAlerts { get; set; } = PpAlertLevel.ppAlertsAll;

        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();

        public Presentations Presentations { get; }

        public Presentation ActivePresentation
        {
            get { lock (_lock) { return _active ?? throw NoActive("ActivePresentation"); } }
        }

        public DocumentWindow ActiveWindow
        {
            get { lock (_lock) { return _active?.Window ?? throw NoActive("ActiveWindow"); } }
        }

        /// <summary>Stand-in only: the host's UI object; calls from other threads are run through it.</summary>
        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public event EApplication_PresentationOpenEventHandler PresentationOpen;

        public event EApplication_AfterNewPresentationEventHandler AfterNewPresentation;

        public event EApplication_WindowActivateEventHandler WindowActivate;

        public event EApplication_PresentationCloseEventHandler PresentationClose;

        public event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;

        /// <summary>
        /// Stand-in only: closes a presentation as the user does (its window's Close): PresentationBeforeClose
        /// (a handler may cancel), PresentationClose, then the next presentation's window activates.
        /// </summary>
        /// <returns>false when a handler cancelled</returns>
        public bool ClosePresentation(Presentation pres)
        {
            return OnUi(() =>
            {
                bool cancel = false;
                PresentationBeforeClose?.Invoke(pres, ref cancel);
                if (cancel)
                {
                    return false;
                }
                PresentationClose?.Invoke(pres);
                Presentation next;
                lock (_lock)
                {
                    _open.Remove(pres);
                    if (_active == pres)
                    {
                        _active = _open.LastOrDefault();
                    }
                    next = _active;
                }
                if (next != null)
                {
                    WindowActivate?.Invoke(next, next.Window);
                }
                return true;
            });
        }

        internal List<Presentation> Snapshot()
        {
            lock (_lock) { return _open.ToList(); }
        }

        internal string NextUntitledName() => "Presentation" + Interlocked.Increment(ref _untitled);

        internal Presentation Activate(Presentation pres, bool isNew, bool isOpen)
        {
            lock (_lock)
            {
                if (!_open.Contains(pres))
                {
                    _open.Add(pres);
                }
                _active = pres;
            }
            if (isNew)
            {
                AfterNewPresentation?.Invoke(pres);
            }
            else if (isOpen)
            {
                PresentationOpen?.Invoke(pres);
            }
            WindowActivate?.Invoke(pres, pres.Window);
            return pres;
        }

        internal T OnUi<T>(Func<T> call)
        {
            var ui = SynchronizingObject;
            if (ui == null || !ui.InvokeRequired)
            {
                return call();
            }
            try
            {
                return (T)ui.Invoke(call, null);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal void OnUi(Action call) => OnUi(() => { call(); return 0; });

        private static COMException NoActive(string member)
        {
            return new COMException("Application." + member + " : Invalid request.  There is no active presentation.", unchecked((int)0x80048240));
        }
    }

    /// <summary>The open presentations.</summary>
    public class Presentations : IEnumerable
    {
        private readonly Application _application;

        internal Presentations(Application application)
        {
            _application = application;
        }

        public int Count => _application.Snapshot().Count;

        /// <summary>The presentation at a one-based index.</summary>
        public Presentation this[int Index] => _application.Snapshot()[Index - 1];

        public IEnumerator GetEnumerator() => _application.Snapshot().GetEnumerator();

        /// <summary>Opens a presentation file (an open one is activated); raises PresentationOpen and WindowActivate.</summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse,
            MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            // WithWindow is ignored here: the presentation is always made active and raises
            // WindowActivate. PowerPoint opens it without a visible window when WithWindow is
            // msoFalse.
            return _application.OnUi(() =>
            {
                string fullName = Path.GetFullPath(FileName);
                if (!File.Exists(fullName))
                {
                    throw new COMException("PowerPoint can't open " + FileName + ": the file does not exist.", unchecked((int)0x80004005));
                }
                var open = Untitled == MsoTriState.msoTrue ? null : _application.Snapshot()
                    .FirstOrDefault(p => string.Equals(p.FullName, fullName, StringComparison.OrdinalIgnoreCase));
                if (open != null)
                {
                    return _application.Activate(open, false, false);
                }
                var pres = new Presentation(_application, Untitled == MsoTriState.msoTrue ? _application.NextUntitledName() : fullName,
                    File.ReadAllBytes(fullName), ReadOnly == MsoTriState.msoTrue);
                return _application.Activate(pres, false, true);
            });
        }

        /// <summary>Creates a new empty presentation ("Presentation1", …); raises AfterNewPresentation and WindowActivate.</summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            // WithWindow is ignored here as it is in Open: the new presentation is always
            // activated with a window. PowerPoint creates it without a visible window when
            // WithWindow is msoFalse.
            return _application.OnUi(() =>
                _application.Activate(new Presentation(_application, _application.NextUntitledName(), new byte[0], false), true, false));
        }
    }

    /// <summary>A presentation's window.</summary>
    public class DocumentWindow
    {
        internal DocumentWindow(Presentation presentation)
        {
            Presentation = presentation;
        }

        public Presentation Presentation { get; }
    }

    /// <summary>A presentation: its file on disk, with the content kept in memory.</summary>
    public class Presentation
    {
        private readonly object _lock = new object();
        private byte[] _content;
        private string _diskHash;
        private bool _markedUnsaved;
        private bool _changedInMemory;

        internal Presentation(Application application, string fullName, byte[] content, bool readOnly)
        {
            Application = application;
            FullName = fullName;
            _content = content;
            ReadOnly = readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            Window = new DocumentWindow(this);
            _diskHash = HashOfFile();
        }

        public Application Application { get; }

        /// <summary>The file's full path; just the name ("Presentation1") for one never saved.</summary>
        public string FullName { get; private set; }

        public string Name => Path.GetFileName(FullName);

        public MsoTriState ReadOnly { get; private set; }

        /// <summary>msoTrue after open or save until the file on disk changes (or the content is changed or marked unsaved).</summary>
        public MsoTriState Saved
        {
            get
            {
                lock (_lock)
                {
                    return _markedUnsaved || _changedInMemory || DiskChanged() ? MsoTriState.msoFalse : MsoTriState.msoTrue;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (value == MsoTriState.msoFalse)
                    {
                        _markedUnsaved = true;
                        return;
                    }
                    TakeInDiskEdits();
                    _diskHash = HashOfFile();
                    _markedUnsaved = _changedInMemory = false;
                }
            }
        }

        /// <summary>Stand-in only: the presentation's content as it would be saved.</summary>
        public byte[] Content
        {
            get { lock (_lock) { TakeInDiskEdits(); return (byte[])_content.Clone(); } }
        }

        internal DocumentWindow Window { get; }

        private bool IsUntitled => string.IsNullOrEmpty(Path.GetDirectoryName(FullName));

        public void Save()
        {
            Application.OnUi(() =>
            {
                if (IsUntitled || ReadOnly == MsoTriState.msoTrue)
                {
                    throw new COMException("Presentation.Save : " + Name + (IsUntitled ? " has no file yet." : " is read-only."), unchecked((int)0x80004005));
                }
                Write(FullName);
            });
        }

        /// <summary>Writes the presentation to a new path, which it then takes as its name.</summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault,
            MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored: the stored bytes are written
            // unchanged. PowerPoint instead saves in the chosen format.
            Application.OnUi(() =>
            {
                string fullName = Path.GetFullPath(FileName);
                Write(fullName);
                FullName = fullName;
                ReadOnly = MsoTriState.msoFalse;
            });
        }

        /// <summary>Takes another presentation file in: its content is appended.</summary>
        public void Merge(string Path)
        {
            Application.OnUi(() =>
            {
                if (!File.Exists(Path))
                {
                    throw new COMException("Presentation.Merge : can't open " + Path, unchecked((int)0x80004005));
                }
                var other = File.ReadAllBytes(Path);
                lock (_lock)
                {
                    TakeInDiskEdits();
                    // The stub joins raw file bytes, with a newline between them when needed,
                    // where PowerPoint merges the content of the two presentations.
                    var separator = _content.Length > 0 && _content[_content.Length - 1] != '\n' ? new byte[] { (byte)'\n' } : new byte[0];
                    _content = _content.Concat(separator).Concat(other).ToArray();
                    _changedInMemory = true;
                }
            });
        }

        private void Write(string path)
        {
            lock (_lock)
            {
                TakeInDiskEdits();
                File.WriteAllBytes(path, _content);
                _diskHash = Hash(path);
                _markedUnsaved = _changedInMemory = false;
            }
        }

        // A change of the file on disk is an edit of the open presentation, unless its content was changed in memory.
        private void TakeInDiskEdits()
        {
            if (!_changedInMemory && !IsUntitled && DiskChanged() && File.Exists(FullName))
            {
                try
                {
                    _content = ReadShared(FullName);
                }
                catch (IOException)
                {
                }
            }
        }

        private bool DiskChanged() => !IsUntitled && HashOfFile() != _diskHash;

        private string HashOfFile() => IsUntitled ? null : Hash(FullName);

        private static string Hash(string path)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    return File.Exists(path) ? Convert.ToBase64String(sha1.ComputeHash(ReadShared(path))) : null;
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static byte[] ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
