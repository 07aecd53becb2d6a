using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PowerPointHost;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>
    /// Starts, once for the test process, the Box service stand-in on free loopback ports with a fresh data folder,
    /// and the stand-in PowerPoint with the add-in loaded on a presentation, with a fresh application-data folder.
    /// </summary>
    public sealed class AddInFixture : IDisposable
    {
        /// <summary>The add-in's localized strings.</summary>
        public static readonly ResourceManager Strings = new ResourceManager("Box.PowerPoint.AddIn.Localization.Resources", typeof(ThisAddIn).Assembly);

        public BoxService.BoxServer Service { get; }
        public PowerPointWindow Window { get; private set; }
        public string Folder { get; }
        public string Presentation { get; }

        public AddInFixture()
        {
            // The service stand-in, the add-in and the tests' waiting helpers share this process's pool, which Mono starts
            // with a thread a core and grows slowly: its synchronous web calls wait on pool tasks and stalled for seconds.
            ThreadPool.SetMinThreads(32, 32);
            Folder = Path.Combine(Path.GetTempPath(), "box-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "appdata"));
            Environment.SetEnvironmentVariable("BOX_LOG_FILE", Path.Combine(Folder, "box.log"));
            Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
            Service = new BoxService.BoxServer(0, 0, Path.Combine(Folder, "service"));
            Service.Start();
            Environment.SetEnvironmentVariable("BOX_SERVICE_URL", Service.BaseUrl);
            Presentation = Path.Combine(Folder, "Quarterly.pptx");
            File.WriteAllText(Presentation, "slide one");

            Exception error = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                try
                {
                    Window = new PowerPointWindow { ShowErrors = false };
                    Window.Show();
                    AddInLoader.Load(Window, typeof(ThisAddIn).Assembly);
                    Window.OpenPresentation(Presentation);
                }
                catch (Exception e)
                {
                    error = e;
                }
                ready.Set();
                if (error == null)
                {
                    System.Windows.Forms.Application.Run(Window);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.Wait();
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>The ribbon control as rendered now.</summary>
        public RibbonItem Item(string id)
        {
            Window.RefreshRibbon();
            return Window.GetItem(id);
        }

        /// <summary>Clicks a ribbon control; the click returns when its callback (and any dialog it shows) is done.</summary>
        public void Click(string id)
        {
            Window.RefreshRibbon();
            Bounded(() => Window.ClickControl(id), "Clicking " + id);
        }

        public void Bounded(Action step, string name) => Bounded(() => { step(); return 0; }, name);

        /// <summary>
        /// Runs a step that may show dialogs and returns its result. Dialogs still open after a minute (a helper failed to answer
        /// them) are closed, so that PowerPoint goes on, and the step fails naming them.
        /// </summary>
        public T Bounded<T>(Func<T> step, string name)
        {
            var run = System.Threading.Tasks.Task.Run(step);
            if (System.Threading.Tasks.Task.WaitAny(new[] { run }, 60000) < 0)
            {
                var left = new System.Collections.Generic.List<string>();
                for (var end = DateTime.Now.AddSeconds(30); !run.IsCompleted && DateTime.Now < end; Thread.Sleep(1000))
                {
                    foreach (var form in Forms().Where(f => f != Window && f.Visible && f.IsHandleCreated).Reverse())
                    {
                        left.Add(form.Name);
                        form.BeginInvoke((Action)form.Close);
                    }
                }
                throw new Xunit.Sdk.XunitException(name + " did not end in a minute; left open: " + string.Join(", ", left.Distinct()));
            }
            return run.GetAwaiter().GetResult();
        }

        public bool SignedIn => Item("SignIn").Shown == false && Item("OpenFromBox").Shown;

        /// <summary>Signs in through the Sign in button as the account the service has signed in on the web.</summary>
        public void SignIn(string login = "alice@example.com")
        {
            if (SignedIn && Item("UserLogin").Label == login)
            {
                return;
            }
            if (SignedIn)
            {
                Click("SignOut");
            }
            Service.WebLogin = login;
            Click("SignIn");
            Assert.True(WaitFor(() => SignedIn), "sign-in did not complete");
        }

        /// <summary>
        /// Answers the next dialog of that name from a background thread: fills it, then clicks the button, on the dialog's own thread.
        /// The returned task ends with the dialog's text once answered.
        /// </summary>
        public System.Threading.Tasks.Task<string> Answer(string formName, string buttonName, Action<Form> fill = null, int timeoutMs = 20000)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                var end = DateTime.Now.AddMilliseconds(timeoutMs);
                while (DateTime.Now < end)
                {
                    Form form = OpenForm(formName);
                    if (form != null)
                    {
                        return (string)form.Invoke(new Func<string>(() =>
                        {
                            fill?.Invoke(form);
                            var text = string.Join("\n", Texts(form));
                            ((Button)form.Controls.Find(buttonName, true).First()).PerformClick();
                            return text;
                        }));
                    }
                    Thread.Sleep(50);
                }
                return null;
            });
        }

        private static System.Collections.Generic.IEnumerable<string> Texts(Control control)
        {
            yield return control.Text;
            foreach (Control child in control.Controls)
            {
                foreach (var text in Texts(child))
                {
                    yield return text;
                }
            }
        }

        /// <summary>The open forms (none when the list changed while it was read).</summary>
        public static Form[] Forms()
        {
            try
            {
                return System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Form[0];
            }
        }

        /// <summary>The shown dialog of that name, or null.</summary>
        public static Form OpenForm(string name) => Forms().FirstOrDefault(f => f.Name == name && f.Visible && f.IsHandleCreated);

        /// <summary>Waits for the dialog of that name to show.</summary>
        public static Form WaitForm(string name)
        {
            Form form = null;
            Assert.True(WaitFor(() => (form = OpenForm(name)) != null), name + " did not show");
            return form;
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Calls the service's API as another user, with that user's token.</summary>
        public string Api(string token, HttpMethod method, string path, string json = null)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(method, Service.BaseUrl + path))
            {
                request.Headers.Add("Authorization", "Bearer " + token);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                using (var response = client.SendAsync(request).Result)
                {
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        public void Dispose()
        {
            Service.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // a file still in use
            }
        }
    }

    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddInFixture>
    {
    }
}
