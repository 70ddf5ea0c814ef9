// Stand-in for the Microsoft Edge WebView2 renderer, which cannot run off Windows.
// It renders nothing; it plays the page's side over standard input and output:
// each line read from standard input is one message from the page, and each
// message to the page, added script and finished navigation is printed as a line.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // This stub ignores both folders and the options and starts no browser, unlike
            // WebView2, which creates its environment from them.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2
    {
        private static readonly object printLock = new object();
        private readonly Control owner;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            var reader = new Thread(ReadPage);
            reader.IsBackground = true;
            reader.Start();
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Print("script " + javaScript);
            return Task.FromResult(Guid.NewGuid().ToString("N"));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Print("message " + webMessageAsJson);
        }

        internal void Navigate(Uri uri)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = Load(uri);
                OnUiThread(delegate
                {
                    Print("navigated " + uri + " " + ok);
                    var handler = NavigationCompleted;
                    if (handler != null) { handler(this, new CoreWebView2NavigationCompletedEventArgs(ok)); }
                });
            });
        }

        private static bool Load(Uri uri)
        {
            try
            {
                if (uri.IsFile) { return File.Exists(uri.LocalPath); }
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    return code >= 200 && code < 300;
                }
            }
            catch
            {
                return false;
            }
        }

        private void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string json = line;
                OnUiThread(delegate
                {
                    var handler = WebMessageReceived;
                    if (handler != null) { handler(this, new CoreWebView2WebMessageReceivedEventArgs(json)); }
                });
            }
        }

        private void OnUiThread(MethodInvoker action)
        {
            try { owner.BeginInvoke(action); }
            catch { }
        }

        private static void Print(string line)
        {
            lock (printLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                // In this stub, setting Source before EnsureCoreWebView2Async only stores it, and
                // nothing navigates to it later; the WinForms WebView2 instead starts
                // initialization itself and then loads the stored source.
                source = value;
                if (CoreWebView2 != null) { CoreWebView2.Navigate(value); }
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored here, unlike WebView2, which initializes the
            // control with it.
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
    }
}
