// Stand-in for Microsoft's WebView2 control (an Edge browser engine, Windows only), with only the
// members that CODDGP.cs uses. It fetches each address for real with System.Net, raises the events
// the form listens to, and shows the address and the page's text: no rendering, no script.
// Enter in the address box navigates there, standing in for following a link in a page.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The argument is ignored here; the real options pass it on as extra arguments to the
        /// browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Returns at once and ignores all three arguments, unlike the real CreateAsync, which
            // uses the given folders.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        private readonly byte[] content;
        internal CoreWebView2WebResourceResponseView(int statusCode, byte[] content)
        {
            StatusCode = statusCode;
            this.content = content;
        }
        public int StatusCode { get; }
        public Task<Stream> GetContentAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(content));
        }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 view) { this.view = view; }

        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        public void Navigate(string uri) { view.Go(uri); }

        internal void OnResponse(int statusCode, byte[] content)
        {
            var response = new CoreWebView2WebResourceResponseView(statusCode, content);
            WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs { Response = response });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private readonly TextBox address = new TextBox { Dock = DockStyle.Top };
        private readonly TextBox page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private Uri source;
        private int navigations;

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(address);
            address.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) Go(address.Text); };
        }

        public bool AllowExternalDrop { get; set; }
        public object CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public Uri Source
        {
            get { return source; }
            set { Go(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void BeginInit() { }
        public void EndInit() { }

        internal void Go(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Raised synchronously inside Navigate or the Source setter, so a cancel is visible
            // when the call returns; the real control raises it later.
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel)
            {
                address.Text = source?.AbsoluteUri;
                return;
            }
            source = new Uri(uri);
            address.Text = source.AbsoluteUri;
            page.Text = "Loading " + uri;
            int navigation = ++navigations;
            Task.Run(() => Fetch(source)).ContinueWith(fetched =>
            {
                var result = fetched.Result;
                BeginInvoke((Action)(() =>
                {
                    if (navigation != navigations)
                        return;
                    page.Text = result.Item3;
                    // Only the main page's response raises this here; the real control raises it
                    // for every resource a page loads.
                    if (result.Item1 != 0)
                        CoreWebView2.OnResponse(result.Item1, result.Item2);
                }));
            });
        }

        // Status code (0 when nothing answered), body and the text to show.
        private static Tuple<int, byte[], string> Fetch(Uri uri)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)WebRequest.Create(uri).GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                return Tuple.Create(0, new byte[0], ex.Message);
            }
            using (response)
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                var content = body.ToArray();
                return Tuple.Create((int)response.StatusCode, content, System.Text.Encoding.UTF8.GetString(content));
            }
        }
    }
}
