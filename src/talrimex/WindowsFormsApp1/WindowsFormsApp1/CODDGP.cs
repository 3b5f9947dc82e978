/*
 * Hosts a WebView2 browser in a narrow, always-on-top window docked to the right edge of the
 * primary screen, after first refreshing a local bundle from an update server and pruning a
 * Desktop download folder. The Load handler runs updateconsole, which compares a version number
 * kept in a file name with a number from the server and, when they differ, downloads a zip,
 * unpacks it through removeandextract and renames the marker through versionchanger. Once the
 * browser runs, webView_WebResourceResponseReceived handles each response with status 200. It
 * saves a login sub-page URL in user settings, clears it on logout, and downloads document links
 * into the CAREPLAN folder. The saved URL lets the next start reopen that page.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WindowsFormsApp1
{
    public class CODDGP : System.Windows.Forms.Form
    {
        public struct JsonObject
        {
            public string Key;
            public string Value;
        }

        private static Random rand = new Random();

        private string Url = String.Empty;
        private string file; 

        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private System.ComponentModel.IContainer components = null;

        public CODDGP()
        {
            InitializeComponent();

        }

        /// <summary>
        /// The CAREPLAN folder is created first because deletefiles lists it and would throw if it
        /// were missing. The update and the cleanup each have their own try, so a failure in one
        /// (for example no network) is only printed and does not stop the other or the browser
        /// start.
        /// </summary>
        private async void CODDGP_Load(object sender, EventArgs e)
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(Path.Combine(dir, "CAREPLAN"));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            try
            {
                updateconsole();
            } catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            try
            {
                deletefiles();
            } catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
           


            string tempWebCacheDir = "";


            // The variable starts empty, so the user's temp directory always becomes the WebView2
            // user data folder.
            if (string.IsNullOrEmpty(tempWebCacheDir))
            {
                tempWebCacheDir = Path.GetTempPath();
            }

            // This creates an environment that can allow us to configure certain environment options.

            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: "--allow - insecure - localhost");
            Console.WriteLine(Environment.CurrentDirectory);
            // The same folder that updateconsole scans and extracts into is passed as the browser
            // executable folder.
            CoreWebView2Environment cwv2Environment = await CoreWebView2Environment.CreateAsync(@"C:\coddgpwebview\coddgpwebview", tempWebCacheDir, options);
            await webView.EnsureCoreWebView2Async(cwv2Environment);
            
            // CoreWebView2 is only available after EnsureCoreWebView2Async has completed, so the
            // handler is attached here and not in the constructor.
            webView.CoreWebView2.WebResourceResponseReceived += webView_WebResourceResponseReceived;





            // A non-empty saved URL, stored by the response handler when a login sub-page was
            // shown, resumes that page; otherwise the portal home page opens.
            string savedUrl = Properties.Settings.Default.SessionUrls;
            if(savedUrl != "" && !String.IsNullOrEmpty(savedUrl))
            {
                webView.Source  = new Uri(savedUrl);
                
            }else
            {
                webView.CoreWebView2.Navigate("https://apps.portal.example");
               

            }

            MaximizeBox = false;
            MinimizeBox = true;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            TopMost = true;
            // Example: on a 1920x1080 screen the form is 1920/4+40 = 520 wide and 1080 tall,
            // placed at x = 1920-520 = 1400, y = 0, and the browser inside is 510 by 1000.
            this.Size = new Size(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 4 + 40, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
            this.Location = new Point(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Right - Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Top);
            webView.Size = new System.Drawing.Size(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 4 + 30, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height - 80);
        }

        /// <summary>
        /// File.Move throws if the source is missing or the target name already exists; the
        /// exception is not caught here and reaches the try in CODDGP_Load.
        /// </summary>
        private void versionchanger(string oldpath,string newpath)
        {

            string path = Path.Combine(@"C:\coddgpwebview\coddgpwebview", oldpath);
            string path2 = Path.Combine(@"C:\coddgpwebview\coddgpwebview", newpath);
            // Move the file.
            System.IO.File.Move(path, path2);
         
        }

        /// <summary>
        /// Acts only when the downloaded zip exists. The old unpacked folder is deleted recursively
        /// first, because ExtractToDirectory throws when a file it would write already exists.
        /// Errors are printed and rethrown, so updateconsole stops before renaming the version
        /// marker.
        /// </summary>
        private void removeandextract()
        {
            try
            {
                
                string consolezip = Path.Combine(@"C:\coddgpwebview\coddgpwebview", "coddgp-console.zip");
                string consoledir = Path.Combine(@"C:\coddgpwebview\coddgpwebview", "coddgp-console");
                if (System.IO.File.Exists(consolezip))
                {
                    Console.WriteLine("file exists");
                    if (System.IO.Directory.Exists(consoledir))
                        System.IO.Directory.Delete(consoledir, true);
                    ZipFile.ExtractToDirectory(consolezip, @"C:\coddgpwebview\coddgpwebview");
                }
            }
            catch (System.Exception excpt)
            {
                System.Console.WriteLine("Error:" + excpt.Message);
                throw;
            }
        }

        /// <summary>
        /// With no marker file nothing is fetched. Example: a marker named 7.pellelin parses to 7;
        /// if the server text is 8, the zip is downloaded and unpacked and the marker becomes
        /// 8.pellelin, so the next start compares 8 with 8 and skips the download. Int32.Parse
        /// throws on text that is not an integer, which ends the update.
        /// </summary>
        private void updateconsole()
        {
            string[] files = Directory.GetFiles(@"C:\coddgpwebview\coddgpwebview");

            foreach (string file in files)
            {
                if(Path.GetFileName(file).Contains("pellelin"))
                {
                    int localversion = Int32.Parse(Path.GetFileName(file).Replace(".pellelin", ""));
                    string URL = "https://updates.portal.example/download/version.txt";
                    string versiontext = new System.Net.WebClient().DownloadString(URL);
                   
                    int serverversion = Int32.Parse(versiontext);
                    if(localversion != serverversion)
                    {
                        using (System.Net.WebClient Client = new System.Net.WebClient())
                        {
                            Client.DownloadFile("https://updates.portal.example/download/coddgp-console.zip", Path.Combine(@"C:\coddgpwebview\coddgpwebview", "coddgp-console.zip"));

                        }
                        removeandextract();

                        versionchanger(localversion.ToString() + ".pellelin" ,serverversion.ToString() + ".pellelin");

                        Console.WriteLine("Download completed");



                    }else
                    {
                        Console.WriteLine("Download not found");
                    }

                  
                }
                
            }
            
           
        }




        /// <summary>
        /// Takes effect only after the response handler has attached it, which happens on the first
        /// 200 response.
        /// </summary>
        private void EnsureHttps(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            String uri = args.Uri;
            Console.WriteLine("zx---" + uri);
            if (!uri.StartsWith("https://"))
            {
                args.Cancel = true;

            }

        }

        /// <summary>
        /// Runs for every resource the page loads, not only top-level documents, so the checks
        /// below read webView.Source, the current page address, rather than the resource's own URI.
        /// Any exception, including a failed download, is only printed.
        /// </summary>
        private async void webView_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
         
            try
            {

                if (e.Response.StatusCode == 200)
                {
                    var stream = await e.Response.GetContentAsync();
                    TextReader tr = new StreamReader(stream);
                    tr.ReadToEnd();

                    webView.NavigationStarting += EnsureHttps;


                    string sURL;
                    sURL = webView.Source.ToString();
                    Console.WriteLine("zxzx" + sURL);
                    string baseUrl = "https://apps.portal.example/login/";
                    // Saves only a login URL with something after the base path; the bare login
                    // page leaves the saved value unchanged.
                    if (sURL.Contains(baseUrl))
                    {
                        string remainingPath = sURL.Replace(baseUrl, "");  
                        if(remainingPath != null && !String.IsNullOrEmpty(remainingPath))
                        {
                            Properties.Settings.Default.SessionUrls = sURL;  
                            Properties.Settings.Default.Save(); 
                        }
                    }
                    
                    


                    if(sURL.Contains("https://apps.portal.example/logutandroid"))
                    {
                        logout();
                    }


                   


                    // The text before the first &t= is parsed as a URI and ?l= is removed from its
                    // query to get the file name. Example: a page ending ?l=plan.docx&t=5 gives
                    // plan.docx.
                    if (sURL.Contains(".doc"))
                    {
                        string[] spliter = sURL.Split(new[] { "&t=" }, StringSplitOptions.None);
             
                        Console.WriteLine(sURL);

                        string finaldoc = new Uri(spliter[0]).Query.Replace("?l=", "");
                        Console.WriteLine("---1" + finaldoc);
                        downloaddoc(finaldoc);
                    }




                }
                
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[WebResourceResponseReceived] EX:" + ex.Message);
            }
        }
        private void webView_Click(object sender, EventArgs e)
        {
            Console.WriteLine("-----" + e);

        }
        /// <summary>
        /// Deletes files whose last-write date is before today. Times are dropped by round-tripping
        /// through the short date string, so a file written yesterday at 23:59 is removed while one
        /// written today at 00:01 stays.
        /// </summary>
        public void deletefiles()
        {
            
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CAREPLAN");
            string[] filearr = Directory.GetFiles(path);

            foreach (var filepath in filearr)
            {

                FileInfo file = new FileInfo(filepath);
                DateTime fileDateTime = file.LastWriteTime;
                DateTime dt = DateTime.Now;
                dt = dt.AddDays(-0);
                Console.WriteLine(fileDateTime.ToShortDateString() + "--" + dt.ToShortDateString());

                fileDateTime = file.LastWriteTime;

                DateTime filedate = DateTime.Parse(fileDateTime.ToShortDateString());
                dt = DateTime.Now;
                dt = dt.AddDays(-0);
                if (filedate < DateTime.Parse(dt.ToShortDateString()))
                    file.Delete();
                fileDateTime = file.LastWriteTime;

                dt = DateTime.Now;
                dt = dt.AddDays(-0);
                Console.WriteLine(fileDateTime.ToShortDateString() + "----------" + dt.ToShortDateString());
            }
        }

        /// <summary>
        /// docname is both appended to the document base address and used as the local file name.
        /// DownloadFile blocks the calling thread until done and overwrites a file with the same
        /// name.
        /// </summary>
        public void downloaddoc(string docname)
        {
            string url = "https://docs.portal.example/" + docname;
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CAREPLAN");

            using (System.Net.WebClient Client = new System.Net.WebClient())
            {
                
                Client.DownloadFile(url, Path.Combine(local, docname));

            }
        }
        /// <summary>
        /// Performs the same steps as downloaddoc.
        /// </summary>
        public void downloaddoc2(string docname)
        {
            string url = "https://docs.portal.example/" + docname;
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CAREPLAN");

            using (System.Net.WebClient Client = new System.Net.WebClient())
            {

                Client.DownloadFile(url, Path.Combine(local, docname));

            }
        }
        /// <summary>
        /// The cleared value is saved before navigating, so a restart opens the home page instead
        /// of resuming the session page.
        /// </summary>
        private void logout() {

            Properties.Settings.Default.SessionUrls = "";
            Properties.Settings.Default.Save();

            webView.Source = new Uri("https://apps.portal.example/");

        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets placeholder geometry: a zero-sized browser and the form off-screen at -100,-100.
        /// CODDGP_Load replaces these only after its awaits, so the window stays hidden until the
        /// browser is ready.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CODDGP));
            this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(0, 0);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            this.webView.Click += new System.EventHandler(this.webView_Click);
            // 
            // CODDGP
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(124, 0);
            this.Controls.Add(this.webView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(-100, -100);
            this.Name = "CODDGP";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "CODDGP";
            this.Load += new System.EventHandler(this.CODDGP_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
