using System;
using System.Collections.Generic;
using System.IO;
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
        readonly string careplan = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CAREPLAN");
        readonly bool installFolderExisted = Directory.Exists(InstallFolder);
        readonly List<string> created = new List<string>();
        CODDGP form;

        public CODDGPTests()
        {
            Directory.CreateDirectory(InstallFolder);
            Properties.Settings.Default.SessionUrls = "";
        }

        public void Dispose()
        {
            form?.Dispose();
            foreach (var path in created)
                if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            if (!installFolderExisted)
                Directory.Delete(InstallFolder, true);
        }

        CODDGP Start()
        {
            form = new CODDGP();
            form.Show();
            return form;
        }

        WebView2 Browser => form.Controls.OfType<WebView2>().Single();

        string Write(string path, string text)
        {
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
            Assert.Equal(new System.Drawing.Rectangle(screen.Right - screen.Width / 4 - 40, screen.Top, screen.Width / 4 + 40, screen.Height), form.Bounds);
            Assert.Equal(new Uri("https://apps.portal.example"), Browser.Source);
        }

        [Fact]
        public void StartDeletesCarePlanFilesWrittenBeforeToday()
        {
            string yesterday = Write(Path.Combine(careplan, "test-yesterday.doc"), "old");
            File.SetLastWriteTime(yesterday, DateTime.Now.AddDays(-1));
            string today = Write(Path.Combine(careplan, "test-today.doc"), "new");
            Start();
            Assert.False(File.Exists(yesterday));
            Assert.True(File.Exists(today));
        }
    }
}
