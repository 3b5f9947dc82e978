/*
 * Tests for the CODDGP window that start it the way Program.Main does, pump its Windows messages,
 * and then check several things: the window's placement, the browser's address and shown text, the
 * saved SessionUrls setting, the desktop CAREPLAN folder and the install folder. xUnit makes a new
 * instance for each test, so the constructor and Dispose bracket every test. Write and Serve
 * record each path they make in created, and Dispose removes those paths afterwards. Start must
 * run before Browser, Page or context are used. Tests that start the window twice dispose the
 * first form before calling Start again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    // Each test starts the real CODDGP window as Program.Main does and checks what the user would see.
    public class CODDGPTests : IDisposable
    {
        const string InstallFolder = @"C:\coddgpwebview\coddgpwebview";
        readonly string site = Environment.GetEnvironmentVariable("PORTAL_SITE");
        readonly string careplan = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CAREPLAN");
        /// <summary>
        /// Field initializers run before the constructor body, so this records whether the folder
        /// existed before the constructor creates it, and Dispose keeps a folder that was already
        /// there.
        /// </summary>
        readonly bool installFolderExisted = Directory.Exists(InstallFolder);
        /// <summary>
        /// Removed in the order added: directories with their contents, other paths through
        /// File.Delete, which does nothing for a missing file in an existing folder.
        /// </summary>
        readonly List<string> created = new List<string>();
        ErrorRecordingContext context;
        CODDGP form;

        // Application.Run's context, keeping what an async void handler throws (on Windows, an error dialog or a crash).
        class ErrorRecordingContext : SynchronizationContext
        {
            /// <summary>
            /// Posts still go to the Windows Forms message loop, so the callbacks run when Pump or
            /// DoEvents processes messages.
            /// </summary>
            readonly SynchronizationContext forms = new WindowsFormsSynchronizationContext();
            public readonly List<Exception> Errors = new List<Exception>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Only Post is wrapped, which is where async continuations resume; the exception
                // is kept in Errors instead of reaching the loop, so a test can assert there were
                // none.
                forms.Post(s => { try { callback(s); } catch (Exception ex) { Errors.Add(ex); } }, state);
            }
        }

        public CODDGPTests()
        {
            Directory.CreateDirectory(InstallFolder);
            // Clears any saved session in memory so that a start opens the portal home unless the
            // test sets SessionUrls itself.
            Properties.Settings.Default.SessionUrls = "";
        }

        public void Dispose()
        {
            // form is null when a test never called Start.
            form?.Dispose();
            foreach (var path in created)
                if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            if (!installFolderExisted)
                Directory.Delete(InstallFolder, true);
            // Puts the settings back to their defaults, so a session saved by one test does not
            // carry into the next.
            Properties.Settings.Default.Reset();
        }

        void Start()
        {
            form = new CODDGP();
            // After the form is made: Mono puts its own context in place when the first control is created.
            SynchronizationContext.SetSynchronizationContext(context = new ErrorRecordingContext());
            // Show rather than Application.Run keeps control with the test thread, which then
            // drives the messages through Pump.
            form.Show();
        }

        /// <summary>
        /// Single throws unless the form holds exactly one WebView2 among its direct controls.
        /// </summary>
        WebView2 Browser => form.Controls.OfType<WebView2>().Single();

        /// <summary>
        /// The page text is the browser's one multiline TextBox, so assertions read what the fetch
        /// put there.
        /// </summary>
        string Page => Browser.Controls.OfType<TextBox>().Single(box => box.Multiline).Text;

        // Runs the window's messages until the condition holds, or 20 seconds have passed.
        static void Pump(Func<bool> done)
        {
            // A timeout does not throw; the caller's following Assert reports the failure together
            // with the text it found.
            var until = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Puts a page on the portal stand-in: host/path under its site folder, removed with the host's folder.
        string Serve(string hostAndPath, string text)
        {
            Write(Path.Combine(site, hostAndPath), text);
            // For "apps.portal.example/login/index.html" this records the file and then
            // site\apps.portal.example, so Dispose deletes the whole host folder after the file.
            // site is null when PORTAL_SITE is unset, and Path.Combine then throws.
            created.Add(Path.Combine(site, hostAndPath.Split('/')[0]));
            return text;
        }

        void Open(string address, string expectedText)
        {
            Browser.CoreWebView2.Navigate(address);
            // Asserting after the pump makes a timeout fail with the page's actual text in the
            // message.
            Pump(() => Page.Contains(expectedText));
            Assert.Contains(expectedText, Page);
        }

        string Write(string path, string text)
        {
            // Makes missing parent folders; an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            created.Add(path);
            return path;
        }

        [Fact]
        public void StartOpensTopMostWindowDockedRightAndSendsBrowserToPortal()
        {
            Start();
            var screen = Screen.PrimaryScreen.Bounds;
            Assert.True(form.TopMost);
            Assert.Equal(FormBorderStyle.FixedSingle, form.FormBorderStyle);
            Assert.False(form.MaximizeBox);
            // On a 1920×1080 screen this is x = 1920 − 480 − 40 = 1400, width 520 and height 1080:
            // a quarter of the width plus 40, flush with the right edge.
            Assert.Equal(new System.Drawing.Rectangle(screen.Right - screen.Width / 4 - 40, screen.Top, screen.Width / 4 + 40, screen.Height), form.Bounds);
            // Checked with no pumping, so the address must be set during Start.
            Assert.Equal(new Uri("https://apps.portal.example"), Browser.Source);
        }

        [Fact]
        public void StartDeletesCarePlanFilesWrittenBeforeToday()
        {
            string yesterday = Write(Path.Combine(careplan, "test-yesterday.doc"), "old");
            // Only the last write time decides: a file dated yesterday goes, a file written now
            // stays.
            File.SetLastWriteTime(yesterday, DateTime.Now.AddDays(-1));
            string today = Write(Path.Combine(careplan, "test-today.doc"), "new");
            Start();
            Assert.False(File.Exists(yesterday));
            Assert.True(File.Exists(today));
        }

        [Fact]
        public void StartShowsPortalHomeOrTheSavedSession()
        {
            string home = Serve("apps.portal.example/index.html", "Care portal home");
            Start();
            Pump(() => Page.Contains(home));
            Assert.Contains(home, Page);
            form.Dispose();

            // Set in memory without Save; the second Start must pick it up and aim the browser
            // there at once.
            Properties.Settings.Default.SessionUrls = "https://apps.portal.example/login/saved";
            Start();
            Assert.Equal(new Uri("https://apps.portal.example/login/saved"), Browser.Source);
        }

        [Fact]
        public void LoginPageThatLoadsIsSavedAsSession()
        {
            Serve("apps.portal.example/login/index.html", "Sign in");
            string user = Serve("apps.portal.example/login/test-user", "Signed in");
            Start();
            Open("https://apps.portal.example/login/", "Sign in");
            // Neither the login page itself nor a page answering 404 may be saved as the session.
            Open("https://apps.portal.example/login/missing", "404");
            Assert.Equal("", Properties.Settings.Default.SessionUrls);

            int saves = 0;
            // Subscribed only after the first two pages, so it counts the saves caused by the
            // third page alone, which must be exactly one.
            Properties.Settings.Default.SettingsSaving += (sender, e) => saves++;
            Open("https://apps.portal.example/login/test-user", user);
            Assert.Equal(1, saves);
            // Reload rereads the stored value, proving the session was saved and not just set in
            // memory.
            Properties.Settings.Default.Reload();
            Assert.Equal("https://apps.portal.example/login/test-user", Properties.Settings.Default.SessionUrls);
        }

        [Fact]
        public void LogoutClearsSessionAndGoesHome()
        {
            string home = Serve("apps.portal.example/index.html", "Care portal home");
            Serve("apps.portal.example/logutandroid", "Signed out");
            Properties.Settings.Default.SessionUrls = "https://apps.portal.example/login/test-user";
            // Saved so the cleared value seen after Reload must come from the logout handling.
            Properties.Settings.Default.Save();
            Start();
            Browser.CoreWebView2.Navigate("https://apps.portal.example/logutandroid");
            Pump(() => Page.Contains(home));
            // After the logout page the browser must end at the portal root.
            Assert.Equal(new Uri("https://apps.portal.example/"), Browser.Source);
            Properties.Settings.Default.Reload();
            Assert.Equal("", Properties.Settings.Default.SessionUrls);
        }

        [Fact]
        public void PlainHttpIsCancelledOnceAPageHasLoaded()
        {
            string home = Serve("apps.portal.example/index.html", "Care portal home");
            Start();
            Pump(() => Page.Contains(home));
            Browser.CoreWebView2.Navigate("http://apps.portal.example/plain");
            // Checked right after Navigate with no pumping, so the plain http address must be
            // refused during the call itself and the loaded page kept.
            Assert.Equal(new Uri("https://apps.portal.example/"), Browser.Source);
            Assert.Contains(home, Page);
        }

        [Fact]
        public void StartUpdatesConsoleOnlyWhenServerVersionDiffers()
        {
            Write(Path.Combine(InstallFolder, "1.pellelin"), "");
            Write(Path.Combine(InstallFolder, "coddgp-console", "old.txt"), "old console");
            // Paths that Start creates in the install folder are recorded here so Dispose removes
            // them.
            created.AddRange(new[] { "2.pellelin", "3.pellelin", "coddgp-console", "coddgp-console.zip" }.Select(name => Path.Combine(InstallFolder, name)));
            Serve("updates.portal.example/download/version.txt", "2");
            string console = Serve("updates.portal.example/coddgp-console/new.txt", "new console");
            string zip = Path.Combine(site, "updates.portal.example", "download", "coddgp-console.zip");
            // includeBaseDirectory true puts every entry under coddgp-console/, matching the
            // folder the assertions read.
            ZipFile.CreateFromDirectory(Path.Combine(site, "updates.portal.example", "coddgp-console"), zip, CompressionLevel.Fastest, true);
            // Marker 1.pellelin against server version 2: the console is replaced by the zip's
            // contents and the marker becomes 2.pellelin.
            Start();
            Assert.True(File.Exists(Path.Combine(InstallFolder, "2.pellelin")));
            Assert.False(File.Exists(Path.Combine(InstallFolder, "1.pellelin")));
            Assert.Equal(console, File.ReadAllText(Path.Combine(InstallFolder, "coddgp-console", "new.txt")));
            Assert.False(File.Exists(Path.Combine(InstallFolder, "coddgp-console", "old.txt")));
            form.Dispose();

            // With versions now equal, the second start must not download the zip again, which the
            // check after it shows.
            File.Delete(Path.Combine(InstallFolder, "coddgp-console.zip"));
            Start();
            Assert.False(File.Exists(Path.Combine(InstallFolder, "coddgp-console.zip")));
            Assert.True(File.Exists(Path.Combine(InstallFolder, "coddgp-console", "new.txt")));
            form.Dispose();

            // A broken download is not taken as installed, the portal still opens, and the next start installs it.
            Serve("updates.portal.example/download/version.txt", "3");
            // The good zip is kept aside and restored after the broken-download case.
            File.Move(zip, zip + ".good");
            File.WriteAllText(zip, "not a zip");
            Start();
            Assert.True(File.Exists(Path.Combine(InstallFolder, "2.pellelin")));
            Assert.Equal(new Uri("https://apps.portal.example"), Browser.Source);
            form.Dispose();

            File.Delete(zip);
            File.Move(zip + ".good", zip);
            Start();
            Assert.True(File.Exists(Path.Combine(InstallFolder, "3.pellelin")));
            Assert.Equal(console, File.ReadAllText(Path.Combine(InstallFolder, "coddgp-console", "new.txt")));
        }

        [Fact]
        public void CarePlanDocumentPageSavesTheDocumentToCarePlanFolder()
        {
            // The same name is served with and without .doc, so the first page proves that the
            // extensionless name is not saved.
            Serve("apps.portal.example/careplan", "Care plan");
            Serve("docs.portal.example/test-plan", "not a document");
            string document = Serve("docs.portal.example/test-plan.doc", "Care plan 1: morning visit");
            created.Add(Path.Combine(careplan, "test-plan"));
            created.Add(Path.Combine(careplan, "test-plan.doc"));
            Start();
            Open("https://apps.portal.example/careplan?l=test-plan&t=1", "Care plan");
            Assert.False(File.Exists(Path.Combine(careplan, "test-plan")));

            Open("https://apps.portal.example/careplan?l=test-plan.doc&t=42", "Care plan");
            Assert.Equal(document, File.ReadAllText(Path.Combine(careplan, "test-plan.doc")));

            Open("https://apps.portal.example/careplan?l=test-missing.doc&t=43", "Care plan");
            // One more message pass lets any posted continuation of the failed download run before
            // Errors is checked.
            Application.DoEvents();
            Assert.Empty(context.Errors);
        }
    }
}
