/*
 * Tests the add-in's account controls through the shared AddInFixture, which keeps one PowerPoint
 * window and one service for the whole AddIn collection, so each test first sets up the sign-in
 * state it needs. The first test checks the name, login and version labels on the ribbon and in
 * the Backstage tab. The second puts a recording xdg-open first on PATH and accepts either a
 * recorded URL or a Process.Start failure from the button's callback. The third changes the
 * service's latest add-in version and waits for sign-in to write it to upgrade.json.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so these tests can sign out and change
    /// PATH or the service without racing each other.
    /// </summary>
    [Collection("AddIn")]
    public class AccountTests
    {
        private readonly AddInFixture _fixture;

        public AccountTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void AccountShowsTheUserAndTogglesTheDetailsWithTheVersion()
        {
            _fixture.SignIn("carol@example.net");
            var signedInAs = string.Format(AddInFixture.Strings.GetString("SignedInAs"), "Carol Novak");
            var version = string.Format(AddInFixture.Strings.GetString("RibbonVersionLabel"), typeof(ThisAddIn).Assembly.GetName().Version);
            Assert.Equal(signedInAs, _fixture.Item("UserName").Label);
            Assert.Equal("carol@example.net", _fixture.Item("UserLogin").Label);
            Assert.Equal(version, _fixture.Item("Version").Label);

            _fixture.Window.ShowBackstage("BoxBackstageTab");
            try
            {
                Assert.Equal(signedInAs, _fixture.Item("BsUserName").Label);
                Assert.Equal("carol@example.net", _fixture.Item("BsUserLogin").Label);
                // BsVersion starts hidden. BsAccountExpand shows it and hides itself, and
                // BsAccountHide reverses both.
                Assert.False(_fixture.Item("BsVersion").Shown);

                _fixture.Click("BsAccountExpand");
                Assert.False(_fixture.Item("BsAccountExpand").Shown);
                Assert.Equal(version, _fixture.Item("BsVersion").Label);
                Assert.True(_fixture.Item("BsVersion").Shown);

                _fixture.Click("BsAccountHide");
                Assert.True(_fixture.Item("BsAccountExpand").Shown);
                Assert.False(_fixture.Item("BsVersion").Shown);
            }
            finally
            {
                // This runs even when an assert fails, so the shared window is not left with the
                // Backstage open.
                _fixture.Window.HideBackstage();
            }
        }

        /// <summary>
        /// The buttons start the browser on their URL (Process.Start, which runs xdg-open under Mono; a stand-in xdg-open records it).
        /// Debian's Mono 6.8 finds xdg-open but never runs it: there Process.Start of a URL fails, and the click must have failed so.
        /// </summary>
        [Theory]
        [InlineData("LearnMore", "LearnMoreUrlClick", "https://support.box.com/")]
        [InlineData("SignUp", "SignUpUrlClick", "https://www.box.com/pricing/")]
        public void LearnMoreAndSignUpOpenTheBrowser(string id, string callback, string url)
        {
            // The shared fixture may still be signed in from an earlier test, so this signs out
            // before the clicks.
            if (_fixture.SignedIn)
            {
                _fixture.Click("SignOut");
            }
            var bin = Path.Combine(_fixture.Folder, "bin");
            var opened = Path.Combine(bin, "opened.txt");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" >> '" + opened + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x '" + Path.Combine(bin, "xdg-open") + "'").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first lets Process.Start find the recording script before any system
            // xdg-open.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // LastError is compared by reference, so an error left over from an earlier test
                // does not count.
                var before = _fixture.Window.LastError;
                _fixture.Click(id);

                var error = _fixture.Window.LastError;
                // A failure counts only when it is a new Win32Exception whose stack runs through
                // Process.Start and this button's callback, for example LearnMoreUrlClick.
                var launchFailed = error != before && error is Win32Exception
                    && error.StackTrace.Contains("Process.Start") && error.StackTrace.Contains(callback);
                Assert.True(launchFailed || AddInFixture.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Contains(url)));
            }
            finally
            {
                // The environment belongs to the whole process, so PATH is restored even when the
                // test fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SignInWritesTheLatestAddInVersionToUpgradeJson()
        {
            var addIn = _fixture.Service.Accounts.Addins["PowerPoint"];
            var latest = addIn.Version;
            // A random version such as 9.9.4821.0 will not match a file left by an earlier run, so
            // the wait below shows that this sign-in wrote it.
            addIn.Version = "9.9." + new Random().Next(1000, 9999) + ".0";
            var upgrade = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Box\\Box for Office", "upgrade.json");
            try
            {
                // Signing out first makes SignIn click the button even if alice is already signed
                // in, since it returns early when the login already matches.
                if (_fixture.SignedIn)
                {
                    _fixture.Click("SignOut");
                }
                _fixture.SignIn("alice@example.com");

                Assert.True(AddInFixture.WaitFor(() => Read(upgrade).Contains("\"version\":\"" + addIn.Version + "\"")), Read(upgrade));
            }
            finally
            {
                // Puts back the version that the other tests read from the shared service.
                addIn.Version = latest;
            }
        }

        /// <summary>Reads the file without keeping the add-in from writing it (File.ReadAllText would make its write fail).</summary>
        private static string Read(string file)
        {
            try
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                // A file that is missing or locked gives an empty string, so WaitFor simply tries
                // again.
                return string.Empty;
            }
        }
    }
}
