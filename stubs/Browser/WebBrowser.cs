// Stand-in for the browser engine behind Mono's System.Windows.Forms.WebBrowser (Mono loads the assembly
// "mono-webkit" when MONO_BROWSER_ENGINE=webkit). It renders nothing: it fetches each page over HTTP, follows
// redirects itself and reports every URL it reaches, as the page named it, on the control's thread.
// Box's web hosts (box.com and its subdomains) are served by the Box service stand-in at BOX_SERVICE_URL.
namespace Mono.WebKit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Windows.Forms;
    using Exception = System.Exception;
    using Mono.WebBrowser;
    using Mono.WebBrowser.DOM;

#pragma warning disable 67 // events the engine never raises
    public class WebBrowser : IWebBrowser, INavigation
    {
        private const int MaxHops = 20;
        private readonly List<string> _history = new List<string>();
        private int _index = -1;
        private int _generation;
        private Control _control;
        private HttpWebRequest _request;

        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;

        #region IWebBrowser

        public bool Initialized => true;
        public IWindow Window => null;
        public IDocument Document => null;
        public bool Offline { get; set; }
        public INavigation Navigation => this;

        /// <summary>Called from the control's constructor with its window handle: events go to that control's thread.</summary>
        public bool Load(IntPtr handle, int width, int height)
        {
            _control = Control.FromHandle(handle);
            return true;
        }

        public void Shutdown() => Stop();
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { }

        #endregion

        #region INavigation

        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index < _history.Count - 1;
        public int HistoryCount => _history.Count;

        public bool Back() => Move(_index - 1);
        public bool Forward() => Move(_index + 1);
        public void Home() { }
        public void Reload() => Move(_index);
        public void Reload(ReloadOption option) => Move(_index);
        public void Go(int index) => Go(index, true);
        public void Go(int index, bool relative) => Move(relative ? _index + index : index);
        public void Go(string url) => Start(url, true);
        public void Go(string url, LoadFlags flags) => Start(url, true);

        /// <summary>Stops the current navigation: nothing more is fetched or reported for it.</summary>
        public void Stop()
        {
            Interlocked.Increment(ref _generation);
            _request?.Abort();
        }

        #endregion

        #region Navigation

        private bool Move(int index)
        {
            if (index < 0 || index >= _history.Count)
            {
                return false;
            }

            _index = index;
            Start(_history[index], false);
            return true;
        }

        private void Start(string url, bool newEntry)
        {
            Stop();
            int generation = _generation;
            new Thread(() => Run(url, generation, newEntry)) { IsBackground = true, Name = "mono-webkit" }.Start();
        }

        /// <summary>Fetches the URL and each redirect target in turn, reporting every URL reached.</summary>
        private void Run(string url, int generation, bool newEntry)
        {
            for (int hop = 0; url != null && hop < MaxHops; hop++)
            {
                string page = url;
                url = null;
                if (!Raise(generation, () => LoadStarted?.Invoke(this, new LoadStartedEventArgs(page, null))))
                {
                    return;
                }

                try
                {
                    url = Fetch(page);
                }
                catch (Exception)
                {
                    // Unreachable page: a browser still arrives there and shows an error page.
                }

                bool last = url == null;
                if (!Raise(generation, () => LoadCommited?.Invoke(this, new LoadCommitedEventArgs(page)))
                    || !Raise(generation, () =>
                    {
                        if (last && newEntry)
                        {
                            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                            _history.Add(page);
                            _index = _history.Count - 1;
                        }

                        LoadFinished?.Invoke(this, new LoadFinishedEventArgs(page));
                    }))
                {
                    return;
                }
            }
        }

        /// <summary>Gets the page; returns the absolute redirect target when the answer is a redirect, else null.</summary>
        private string Fetch(string page)
        {
            var request = (HttpWebRequest)WebRequest.Create(ServiceAddress(new Uri(page)));
            request.AllowAutoRedirect = false;
            _request = request;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            {
                response.GetResponseStream().CopyTo(Stream.Null);
                string location = response.Headers[HttpResponseHeader.Location];
                int status = (int)response.StatusCode;
                return status >= 300 && status < 400 && !string.IsNullOrEmpty(location) ? new Uri(new Uri(page), location).AbsoluteUri : null;
            }
        }

        /// <summary>Box's web hosts go to the Box service stand-in, keeping path and query; other URLs are fetched as they are.</summary>
        private static Uri ServiceAddress(Uri page)
        {
            string host = page.Host.ToLowerInvariant();
            if (host != "box.com" && !host.EndsWith(".box.com", StringComparison.Ordinal))
            {
                return page;
            }

            string service = Environment.GetEnvironmentVariable("BOX_SERVICE_URL");
            return new Uri((string.IsNullOrEmpty(service) ? "http://127.0.0.1:5080/" : service).TrimEnd('/') + page.PathAndQuery);
        }

        /// <summary>Raises an event on the control's thread and waits for it; false once the navigation was stopped.</summary>
        private bool Raise(int generation, Action raise)
        {
            Action guarded = () =>
            {
                try
                {
                    if (generation == _generation)
                    {
                        raise();
                    }
                }
                catch (Exception e)
                {
                    // As for any window message: the application's thread-exception handling decides.
                    Application.OnThreadException(e);
                }
            };

            if (_control == null || !_control.InvokeRequired)
            {
                guarded();
                return generation == _generation;
            }

            try
            {
                IAsyncResult done = _control.BeginInvoke(guarded);
                while (!done.AsyncWaitHandle.WaitOne(200) && generation == _generation && !_control.IsDisposed)
                {
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }

            return generation == _generation;
        }

        #endregion
    }
}
