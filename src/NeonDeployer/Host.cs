/*
 * Hosts an installer web UI in a fixed-size WinForms window using WebView2, serves the UI files
 * from a loopback HttpListener, and exchanges messages with a separate process through files in an
 * IPC directory. The constructor reads optional metadata, derives the per-user and per-machine
 * install folders and clears stale signal files. When the window is shown, it creates a WebView2
 * environment, injects a bridge script, starts the server and navigates. Page calls arrive in
 * OnWebMessageReceived: a few are answered in-process, and the rest are written as call.* files
 * with call.ready last. A 20 ms timer runs Pump, which forwards new reply.json and event.json
 * contents to the page, and closing the window stops the server thread and writes closed.txt.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace NeonDeployer
{
    /// <summary>
    /// Native window that renders the deployer web UI with WebView2 and
    /// bridges it to the host process over file-based IPC.
    /// </summary>
    internal sealed class Host : Form
    {
        /// <summary>
        /// Attribute id that ApplyDarkTitleBar passes to DwmSetWindowAttribute with the value 1 to
        /// request a dark title bar.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;

        /// <summary>
        /// P/Invoke into the Desktop Window Manager; the int result is an HRESULT, which
        /// ApplyDarkTitleBar only logs.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr,
            ref int value, int size);

        /// <summary>
        /// Absolute paths resolved once in the constructor; every IPC file path below is built
        /// under ipcDir.
        /// </summary>
        private readonly string htmlPath;
        private readonly string metaPath;
        private readonly string ipcDir;
        private readonly string title;

        /// <summary>
        /// The page's calls leave through the call.* files, answers and notifications come back
        /// through reply.json and event.json, and closed.txt marks shutdown.
        /// </summary>
        private readonly string replyPath;
        private readonly string eventPath;
        private readonly string closedPath;
        private readonly string callIdPath;
        private readonly string callMethodPath;
        private readonly string callReadyPath;
        private readonly string callJsonPath;

        private WebView2 webView;
        private System.Net.HttpListener listener;
        private Thread httpThread;
        /// <summary>
        /// Set on the UI thread in OnFormClosed and read by HttpLoop on the background thread,
        /// hence volatile.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Only set from the metadata's installDir key; launchApp uses it as the last fallback when
        /// neither the page nor detection yields a folder.
        /// </summary>
        private string installDir;
        private readonly string userInstallDir;
        private readonly string machineInstallDir;
        private readonly string serveRoot;
        private int httpPort;
        /// <summary>
        /// Last-write-time ticks already forwarded by Pump; starting at -1 means the first file
        /// seen after startup is always delivered.
        /// </summary>
        private long lastReplyStamp = -1;
        private long lastEventStamp = -1;
        /// <summary>
        /// Defaults used when the metadata is missing or lacks a key; they feed the install paths,
        /// the executable name and the uninstall registry key name.
        /// </summary>
        private string publisher = "Sample Publisher";
        private string productName = "NEON App";

        public Host(string html, string meta, string ipc, string windowTitle,
                    int width, int height)
        {
            htmlPath = Path.GetFullPath(html);
            metaPath = Path.GetFullPath(meta);
            ipcDir = Path.GetFullPath(ipc);
            title = windowTitle;

            // app/ and icons/ are both children of the same src-root, so we
            // serve that root and resolve app/index.html beneath it. Serving
            // the directory of the html directly would 404 on the icon path.
            string appDir = Path.GetDirectoryName(htmlPath);
            // Example: C:\src\app\index.html gives appDir C:\src\app and serveRoot C:\src; for a
            // file directly in a drive root the parent is null, so "." is used.
            serveRoot = string.IsNullOrEmpty(appDir) ? "." : Path.GetDirectoryName(appDir);
            if (string.IsNullOrEmpty(serveRoot)) { serveRoot = "."; }
            Log("serve root = " + serveRoot);

            replyPath = Path.Combine(ipcDir, "reply.json");
            eventPath = Path.Combine(ipcDir, "event.json");
            closedPath = Path.Combine(ipcDir, "closed.txt");
            callIdPath = Path.Combine(ipcDir, "call.id");
            callMethodPath = Path.Combine(ipcDir, "call.method");
            callReadyPath = Path.Combine(ipcDir, "call.ready");
            callJsonPath = Path.Combine(ipcDir, "call.json");

            // Must exist before the deletes below and before any WriteAtomic into it.
            Directory.CreateDirectory(ipcDir);

            // Stale signals from a previous run must not leak into this one.
            TryDelete(closedPath);
            TryDelete(eventPath);
            TryDelete(replyPath);

            // Runs before the install folders are built, because they are composed from publisher
            // and productName, which LoadMeta may replace.
            LoadMeta();

            // Example: publisher "Pub" and product "App" give %LOCALAPPDATA%\Programs\Pub\App here
            // and %ProgramFiles%\Pub\App below.
            userInstallDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", publisher, productName);
            machineInstallDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                publisher, productName);

            Text = title;
            ClientSize = new Size(width, height);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(4, 3, 10);
            ForeColor = Color.White;

            // Read from the same root the HTTP server serves; a missing or unreadable icon gives
            // null.
            Icon = LoadIcon(Path.Combine(serveRoot, "icons", "icon.ico"));

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.FromArgb(4, 3, 10);
            Controls.Add(webView);

            // WebView2 setup waits for Shown, where the window handle exists for
            // ApplyDarkTitleBar.
            Shown += OnShown;

            // Polls the IPC directory for replies and events to forward to the page.
            var pumpTimer = new System.Windows.Forms.Timer();
            // Ticks before WebView2 finishes initialising do nothing, because Pump returns while
            // CoreWebView2 is null.
            pumpTimer.Interval = 20;
            pumpTimer.Tick += delegate { Pump(); };
            pumpTimer.Start();
        }

        /// <summary>
        /// Reads the metadata file through ParseFlatJson; the product name comes from the
        /// productLine key, and any read or parse error leaves all three values as they were.
        /// </summary>
        private void LoadMeta()
        {
            try
            {
                string json = File.ReadAllText(metaPath);
                var values = ParseFlatJson(json);
                if (values.ContainsKey("installDir")) { installDir = values["installDir"]; }
                if (values.ContainsKey("publisher")) { publisher = values["publisher"]; }
                if (values.ContainsKey("productLine")) { productName = values["productLine"]; }
            }
            catch
            {
                // Metadata is cosmetic. Keep the defaults and continue.
            }
        }

        /// <summary>Minimal parser for a flat JSON object.</summary>
        private static System.Collections.Generic.Dictionary<string, string> ParseFlatJson(string json)
        {
            // Scans left to right: each quoted token is taken as a key, and the text after the
            // next colon is its value.
            var result = new System.Collections.Generic.Dictionary<string, string>();
            int i = 0;
            // Example: {"a":"x","n": 5} yields a="x", then n="5", after which no further quote is
            // found and the loop ends.
            while (i < json.Length)
            {
                int keyStart = json.IndexOf('"', i);
                if (keyStart < 0) { break; }
                int keyEnd = json.IndexOf('"', keyStart + 1);
                if (keyEnd < 0) { break; }
                string key = json.Substring(keyStart + 1, keyEnd - keyStart - 1);

                int colon = json.IndexOf(':', keyEnd);
                if (colon < 0) { break; }

                int valStart = colon + 1;
                while (valStart < json.Length && char.IsWhiteSpace(json[valStart])) { valStart++; }

                string val;
                // A quoted value is taken verbatim up to the next quote character, with no escape
                // processing.
                if (valStart < json.Length && json[valStart] == '"')
                {
                    int valEnd = json.IndexOf('"', valStart + 1);
                    if (valEnd < 0) { break; }
                    val = json.Substring(valStart + 1, valEnd - valStart - 1);
                    i = valEnd + 1;
                }
                else
                {
                    // An unquoted value (number, true, null) runs to the next comma or closing
                    // bracket and is trimmed.
                    int valEnd = valStart;
                    while (valEnd < json.Length && json[valEnd] != ',' && json[valEnd] != '}' && json[valEnd] != ']') { valEnd++; }
                    val = json.Substring(valStart, valEnd - valStart).Trim();
                    i = valEnd;
                }
                // A repeated key overwrites the earlier value.
                result[key] = val;
            }
            return result;
        }

        private static Icon LoadIcon(string path)
        {
            try
            {
                // Returns the icon only if the file exists and loads; otherwise the caller gets
                // null.
                if (File.Exists(path)) { return new Icon(path); }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Best effort: a locked or undeletable file is left in place and the exception is
        /// swallowed.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) { File.Delete(path); }
            }
            catch
            {
            }
        }

        /// <summary>
        /// async void event handler: any failure during setup, including after an await, lands in
        /// the catch below, which logs it and shows a message box.
        /// </summary>
        private async void OnShown(object sender, EventArgs e)
        {
            // Runs first because it needs Handle, which is valid once the form is shown.
            ApplyDarkTitleBar();
            try
            {
                // Keep WebView2's profile inside a fresh temporary directory.
                string userDataRoot = Path.Combine(
                    Path.GetTempPath(),
                    "neon-deployer-wv2-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // A new profile folder for each run, named with the first 8 hex digits of a fresh
                // GUID.
                Directory.CreateDirectory(userDataRoot);

                CoreWebView2EnvironmentOptions options =
                    new CoreWebView2EnvironmentOptions();
                options.AdditionalBrowserArguments =
                    "--disable-features=msEdgeSidebarV2 --disable-background-timer-throttling";

                // A null browser folder makes WebView2 use the installed runtime, with the profile
                // in the folder created above.
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(null, userDataRoot, options);
                await webView.EnsureCoreWebView2Async(environment);

                var core = webView.CoreWebView2;
                // Registered before any navigation, so the bridge runs at the start of every
                // document, including the fallback file page, before the page's own scripts.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildInitScript());
                // Handlers are attached before Source is set, so the first navigation's completion
                // is observed.
                core.WebMessageReceived += OnWebMessageReceived;
                core.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs args)
                {
                    Log("nav completed IsSuccess=" + args.IsSuccess);
                    if (!args.IsSuccess)
                    {
                        // If the local server page fails to load, fall back to the html file itself.
                        try { webView.Source = new Uri(htmlPath); } catch { }
                    }
                    else
                    {
                        // Signal that the page has finished loading.
                        try { WriteAtomic(Path.Combine(ipcDir, "ready.txt"), "ready"); } catch { }
                    }
                };

                // Must run before the URL is built: it sets httpPort, and it throws after twelve
                // failed binds, which the catch below turns into the error box.
                StartHttpServer();
                string uiUrl = "http://127.0.0.1:" + httpPort + "/app/index.html";
                Log("navigating to " + uiUrl);
                webView.Source = new Uri(uiUrl);

                // Goes through event.json, so Pump forwards it to the page on a later tick, like
                // events written by the other process.
                WriteEvent("{\"kind\":\"event\",\"event\":\"host:ready\",\"data\":null}");
            }
            catch (Exception ex)
            {
                Log("startup failed: " + ex.Message);
                try
                {
                    MessageBox.Show("NEON Deployer could not start.\r\n\r\n" + ex.Message,
                        "NEON Deployer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the JavaScript injected into every document: the promise-based __neon_call
        /// channel, the reply and event listener, the __neon_host helper methods, the default
        /// install paths and an installed flag.
        /// </summary>
        private string BuildInitScript()
        {
            StringBuilder js = new StringBuilder();
            js.Append("window.__neon_meta = window.__neon_meta || null;");
            js.Append("window.__neon_paths = window.__neon_paths || null;");
            // Maps call ids to their resolve/reject pair; a reply with the same id settles the
            // pair and removes it.
            js.Append("window.__neon_pending = {};");
            js.Append("window.__neon_seq = 0;");

            // Lets the page tell a real WebView2 window apart from a plain browser.
            js.Append("window.__neon_hasHost = !!(window.chrome && window.chrome.webview);");

            js.Append("window.__neon_call = function(req){return new Promise(function(resolve,reject){");
            // Example: the third call made without its own id gets cb_3_ followed by six random
            // base-36 characters.
            js.Append("var id = req && req.id ? req.id : ('cb_'+(++window.__neon_seq)+'_'+Math.random().toString(36).slice(2,8));");
            js.Append("window.__neon_pending[id]={resolve:resolve,reject:reject};");

            // Object.assign copies req over {id}, so a caller-supplied id wins; that is the same
            // id used as the pending key.
            js.Append("var payload=Object.assign({id:id},req||{});");
            js.Append("try{ if(window.__neon_hasHost){window.chrome.webview.postMessage(payload);}");
            // Without a host the payload is only logged, and its promise stays in pending.
            js.Append("else{console.log('[neon-bridge] no host channel',JSON.stringify(payload));} }");
            js.Append("catch(e){console.error('[neon-bridge] postMessage failed',e);delete window.__neon_pending[id];reject(e);} });};");

            // Replies resolve pending calls; events go to the page's dispatcher.
            js.Append("if(window.__neon_hasHost){ window.chrome.webview.addEventListener('message',function(e){");
            js.Append("var msg=e&&e.data; if(!msg||typeof msg!=='object')return;");
            js.Append("if(msg.kind==='reply'){var p=window.__neon_pending[msg.id];if(!p)return;");
            js.Append("delete window.__neon_pending[msg.id]; if(msg.ok)p.resolve(msg.data); else p.reject(msg.error||'unknown'); return;}");
            // Event data reaches __neon_dispatch as a JSON string, with '{}' used when the data is
            // null or missing.
            js.Append("if(msg.kind==='event'){ var pl=(msg.data===undefined||msg.data===null)?'{}':JSON.stringify(msg.data);");
            js.Append("try{ if(typeof window.__neon_dispatch==='function'){window.__neon_dispatch(msg.event,pl);}");
            js.Append("else{console.log('[neon-bridge] event',msg.event,pl);} }catch(err){console.error(err);} } });}");

            // Each helper puts its argument into opts in the shape OnWebMessageReceived reads; for
            // example, browseFolder(p) sends opts.path and launchApp(p) sends opts.installDir.
            js.Append("window.__neon_host = {");
            js.Append("  startInstall:    function(o){ return window.__neon_call({ method:'startInstall',    opts:o||{} }); },");
            js.Append("  startUninstall:  function(o){ return window.__neon_call({ method:'startUninstall',  opts:o||{} }); },");
            js.Append("  startRepair:     function(){  return window.__neon_call({ method:'startRepair',     opts:{} }); },");
            js.Append("  browseFolder:    function(p){ return window.__neon_call({ method:'browseFolder',    opts:{ path:p||'' } }); },");
            js.Append("  diskFree:        function(p){ return window.__neon_call({ method:'diskFree',        opts:{ path:p||'' } }); },");
            js.Append("  launchApp:       function(p){ return window.__neon_call({ method:'launchApp',       opts:{ installDir:p||'' } }); },");
            js.Append("  openUrl:         function(u){ return window.__neon_call({ method:'openUrl',         opts:{ url:u||'' } }); },");
            js.Append("  copyToClipboard: function(t){ return window.__neon_call({ method:'copyToClipboard', opts:{ text:t||'' } }); },");
            js.Append("  exit:            function(){  return window.__neon_call({ method:'exit',            opts:{} }); }");
            js.Append("};");

            // Injects both default folders as a JSON object literal, escaped so that backslashes
            // in Windows paths survive into the script.
            string pathsJson = "{\"user\":\"" + JsonEscape(userInstallDir) + "\",\"machine\":\"" + JsonEscape(machineInstallDir) + "\"}";
            js.Append("window.__neon_paths=" + pathsJson + ";");

            // Computed once when the script is built, so every document in this window sees the
            // state from startup, not the current one.
            bool installedNow = false;
            try
            {
                string[] candidates = { userInstallDir, machineInstallDir };
                foreach (var candidate in candidates)
                {
                    // Counts as installed only if the folder exists and holds productName.exe; the
                    // user folder is checked first.
                    if (!string.IsNullOrEmpty(candidate)
                        && Directory.Exists(candidate)
                        && File.Exists(Path.Combine(candidate, productName + ".exe")))
                    {
                        installedNow = true;
                        break;
                    }
                }
            }
            catch
            {
            }

            js.Append("window.__neon_installed=" + (installedNow ? "true" : "false") + ";");

            Log("already installed: " + installedNow);
            return js.ToString();
        }

        /// <summary>
        /// Escapes only backslashes and double quotes: C:\a"b becomes C:\\a\"b.
        /// </summary>
        private static string JsonEscape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the first folder that holds productName.exe. It checks the registry
        /// InstallLocation under HKCU, then under HKLM, then the two default folders, and returns
        /// "" when none qualifies.
        /// </summary>
        private string DetectInstalledDir()
        {
            try
            {
                string[] roots = new[] {
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productName,
                    @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productName
                };
                foreach (var root in roots)
                {
                    // Registry.GetValue gives null when the key is absent, and `as string` turns a
                    // non-string value into null; both are skipped.
                    string p = Registry.GetValue(root, "InstallLocation", null) as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(Path.Combine(p, productName + ".exe"))) { return p; }
                }
            }
            catch
            {
            }
            try
            {
                string[] roots = { userInstallDir, machineInstallDir };
                foreach (var root in roots)
                {
                    if (!string.IsNullOrEmpty(root) && Directory.Exists(root)
                        && File.Exists(Path.Combine(root, productName + ".exe"))) { return root; }
                }
            }
            catch
            {
            }
            return "";
        }

        private void ReplyToPage(string id, bool ok, string data)
        {
            // The page cannot match a reply without an id, so nothing is sent.
            if (string.IsNullOrEmpty(id)) { return; }
            try
            {
                CoreWebView2 core = webView.CoreWebView2;
                if (core == null) { return; }
                // data must already be JSON text, and null becomes the literal null;
                // ReplyToPage("cb_1_x", true, null) posts
                // {"kind":"reply","id":"cb_1_x","ok":true,"data":null}.
                string json = "{\"kind\":\"reply\",\"id\":\"" + JsonEscape(id) + "\",\"ok\":" + (ok ? "true" : "false") + ",\"data\":" + (data ?? "null") + "}";
                core.PostWebMessageAsJson(json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles every postMessage coming out of the UI. Exiting, launching the app,
        /// opening a link and copying are answered right here; everything else is
        /// written out as call.id / call.method / call.ready files for the host process.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The JSON serialization of the object the bridge posted, e.g.
            // {"id":"cb_1_ab12cd","method":"diskFree","opts":{"path":"C:\\"}}.
            string json = e.WebMessageAsJson;
            Log("page message: " + json);

            string id = "";
            string method = "";
            string argsJson = "";
            try
            {
                id = JsonString(json, "id");
                method = JsonString(json, "method");
                // opts is kept as a raw JSON slice, so the later lookups of installDir, url, text,
                // scope and the flags search only inside it.
                argsJson = JsonRaw(json, "opts");
            }
            catch
            {
            }

            if (method == "exit")
            {
                Log("exit requested");
                // Replies before the teardown is scheduled, so the message is posted while
                // CoreWebView2 still exists.
                ReplyToPage(id, true, null);
                try
                {
                    // WebView2 delivers its messages on the UI thread, so tearing the
                    // control down synchronously would destroy it while it is still
                    // executing this callback. Posting the shutdown lets the completion
                    // frame return first and tears down cleanly.
                    MethodInvoker teardown = delegate
                    {
                        // Hides the window and lets pending messages run before the control is
                        // disposed and the form closed.
                        try { Hide(); }
                        catch { }
                        try { Application.DoEvents(); }
                        catch { }
                        try
                        {
                            if (webView != null) { webView.Dispose(); webView = null; }
                        }
                        catch { }
                        try { Close(); }
                        catch { }
                    };
                    BeginInvoke(teardown);
                }
                catch
                {
                }
                return;
            }

            if (method == "launchApp")
            {
                try
                {
                    // Target order: the page's folder if it exists, else the detected folder, else
                    // (only when the target is still empty) the metadata installDir. A
                    // non-existent page path with no detection is kept, and GetFiles then throws
                    // into the catch.
                    string target = JsonString(argsJson, "installDir");
                    if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
                    {
                        string detected = DetectInstalledDir();
                        if (!string.IsNullOrEmpty(detected)) { target = detected; }
                    }
                    if (string.IsNullOrEmpty(target)) { target = installDir; }
                    if (!string.IsNullOrEmpty(target))
                    {
                        string exe = Path.Combine(target, productName + ".exe");
                        if (!File.Exists(exe))
                        {
                            // Without productName.exe, the first .exe other than Uninstall.exe is
                            // used, in the order GetFiles returns them.
                            string[] candidates = Directory.GetFiles(target, "*.exe");
                            foreach (var c in candidates)
                            {
                                if (!Path.GetFileName(c).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)) { exe = c; break; }
                            }
                        }
                        if (File.Exists(exe))
                        {
                            Log("launchApp: " + exe);
                            // UseShellExecute starts the program through the shell.
                            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                        }
                        else { Log("launchApp: no app executable found in " + target); }
                    }
                }
                catch (Exception ex)
                {
                    Log("launchApp failed: " + ex.Message);
                }
                // Replies ok=true whether or not anything launched; failures reach only the log.
                ReplyToPage(id, true, null);
                return;
            }

            if (method == "openUrl")
            {
                try
                {
                    string url = JsonString(argsJson, "url");
                    // Falls back to a top-level url field when opts has none.
                    if (string.IsNullOrEmpty(url)) { url = JsonString(json, "url"); }
                    if (!string.IsNullOrEmpty(url))
                    {
                        // With UseShellExecute the shell opens the string with its default
                        // handler, such as the default browser for an http link.
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                }
                catch (Exception ex)
                {
                    Log("openUrl failed: " + ex.Message);
                }
                ReplyToPage(id, true, null);
                return;
            }

            if (method == "copyToClipboard")
            {
                try
                {
                    string text = JsonString(argsJson, "text");
                    // Clipboard.SetText throws on null or empty text, so a missing text field ends
                    // in the catch, and the reply is still ok.
                    Clipboard.SetText(text);
                }
                catch
                {
                }
                ReplyToPage(id, true, null);
                return;
            }

            // Every other method, such as startInstall, browseFolder or diskFree, is handed to the
            // other process. No reply is sent here: the page's promise settles only when a reply
            // with this id appears in reply.json and Pump forwards it.
            try
            {
                WriteAtomic(callIdPath, id);
                WriteAtomic(callMethodPath, method);
                // The whole raw message, for a reader that needs fields not split out below.
                WriteAtomic(callJsonPath, json);

                // The meaningful fields are also written to their own files, so the
                // reader never has to parse the raw message itself.
                string opInstallDir = JsonString(argsJson, "installDir");

                // Never trust a renderer-supplied path for an uninstall: the uninstaller
                // deletes files, so use the host's own detection of the installed folder.
                if (method == "startUninstall")
                {
                    // The detected folder replaces whatever the page sent, even when detection
                    // finds nothing, which leaves call.installdir empty.
                    string detected = DetectInstalledDir();
                    opInstallDir = detected;
                    if (!string.IsNullOrEmpty(detected))
                    {
                        Log("uninstall target: " + detected);
                    }
                }

                WriteAtomic(Path.Combine(ipcDir, "call.installdir"), opInstallDir);
                WriteAtomic(Path.Combine(ipcDir, "call.scope"), JsonString(argsJson, "scope"));
                // Flags are written as "1" or "0": opts {"desktop":true} gives "1", and a missing
                // key gives "0".
                WriteAtomic(Path.Combine(ipcDir, "call.desktop"), JsonBool(argsJson, "desktop") ? "1" : "0");
                WriteAtomic(Path.Combine(ipcDir, "call.associations"), JsonBool(argsJson, "associations") ? "1" : "0");
                WriteAtomic(Path.Combine(ipcDir, "call.addtopath"), JsonBool(argsJson, "addToPath") ? "1" : "0");

                // call.ready is the commit marker. It is written last and atomically, so
                // seeing it guarantees every field above is complete.
                WriteAtomic(callReadyPath, "1");
            }
            catch (Exception ex)
            {
                Log("page message failed: " + ex.Message);
            }
        }

        /// <summary>Returns the raw JSON value for a key: a string's unescaped contents,
        /// or a slice of another object/array literally as it appears in `json`.</summary>
        private static string JsonRaw(string json, string key)
        {
            // Finds the first occurrence of the quoted key anywhere in the text and reads the
            // value after the next colon; returns "" when the key, the colon or the value is
            // missing.
            if (string.IsNullOrEmpty(json)) { return ""; }
            string needle = "\"" + key + "\"";
            int at = json.IndexOf(needle);
            if (at < 0) { return ""; }
            int colon = json.IndexOf(':', at + needle.Length);
            if (colon < 0) { return ""; }
            int start = colon + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start])) { start++; }
            if (start >= json.Length) { return ""; }

            // String value: the usual escapes are decoded, and an unterminated string returns what
            // was collected.
            if (json[start] == '"')
            {
                var sb = new StringBuilder();
                for (int i = start + 1; i < json.Length; i++)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char n = json[i + 1];
                        switch (n)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            // Any other escaped character is kept without its backslash.
                            default: sb.Append(n); break;
                        }
                        i++;
                    }
                    else if (c == '"')
                    {
                        return sb.ToString();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }

            // Anything else: read up to the next comma or closing bracket at this depth.
            int depth = 0;
            // Example: for {"opts":{"a":[1,2]},"x":1} and key opts, '{' and '[' raise depth to 2,
            // the two closers bring it back to 0, and the comma at depth 0 returns {"a":[1,2]}.
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '{' || c == '[') { depth++; }
                else if (c == '}' || c == ']')
                {
                    // A closer at depth 0 belongs to the enclosing object, so it ends the value.
                    if (depth == 0) { return json.Substring(start, i - start).Trim(); }
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    return json.Substring(start, i - start).Trim();
                }
            }
            // No terminator was found, so the rest of the text is the value.
            return json.Substring(start).Trim();
        }

        private static string JsonString(string json, string key)
        {
            return JsonRaw(json, key);
        }

        private static bool JsonBool(string json, string key)
        {
            // Only the text true or 1 counts as set; "false", "0" and "" all give false.
            string v = JsonRaw(json, key).Trim();
            return v == "true" || v == "1";
        }

        /// <summary>
        /// Writes to path.tmp as UTF-8 without a BOM, then deletes the target and moves the temp
        /// file into place, so a reader of path sees either no file or the complete new content.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content ?? "", new UTF8Encoding(false));
            if (File.Exists(path)) { File.Delete(path); }
            File.Move(tmp, path);
        }

        /// <summary>
        /// Runs on the UI thread and forwards reply.json / event.json to the page,
        /// remembering the last write time so the same content is not delivered twice.
        /// </summary>
        private void Pump()
        {
            try
            {
                CoreWebView2 core = webView.CoreWebView2;
                if (core == null) { return; }

                if (File.Exists(replyPath))
                {
                    // Change detection uses last-write time; each WriteAtomic puts a newly written
                    // file in place, so a new write moves the stamp on.
                    long stamp = File.GetLastWriteTimeUtc(replyPath).Ticks;
                    if (stamp != lastReplyStamp)
                    {
                        lastReplyStamp = stamp;
                        string content = File.ReadAllText(replyPath);
                        // The stamp is recorded even for empty content, so an empty file is not
                        // read again until it is rewritten.
                        if (!string.IsNullOrEmpty(content)) { core.PostWebMessageAsJson(content); }
                    }
                }

                if (File.Exists(eventPath))
                {
                    long stamp = File.GetLastWriteTimeUtc(eventPath).Ticks;
                    if (stamp != lastEventStamp)
                    {
                        lastEventStamp = stamp;
                        string content = File.ReadAllText(eventPath);
                        if (!string.IsNullOrEmpty(content)) { core.PostWebMessageAsJson(content); }
                    }
                }
            }
            catch
            {
                // Races with the writer are expected and self-heal on the next tick.
            }
        }

        /// <summary>
        /// Best effort: a failed write is swallowed, and the event is never delivered.
        /// </summary>
        private void WriteEvent(string json)
        {
            try
            {
                WriteAtomic(eventPath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Serves the UI files on the 127.0.0.1 loopback address, trying a handful of
        /// candidate ports until one can be bound.
        /// </summary>
        private void StartHttpServer()
        {
            // Example: with TickCount % 900 equal to 250, the attempts try 18250, 18387, and so on
            // up to 19757 on the twelfth.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                int port = 18000 + (attempt * 137) + (Environment.TickCount % 900);
                try
                {
                    var l = new System.Net.HttpListener();
                    l.Prefixes.Clear();
                    l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    l.Start();
                    listener = l;
                    httpPort = port;
                    httpThread = new Thread(HttpLoop);
                    // A background thread, so it does not keep the process alive once the UI has
                    // exited.
                    httpThread.IsBackground = true;
                    httpThread.Start();
                    Log("http server on http://127.0.0.1:" + port + "/ root=" + serveRoot);
                    return;
                }
                catch (Exception ex)
                {
                    Log("http listen attempt " + attempt + " failed: " + ex.Message);
                }
            }
            throw new InvalidOperationException("could not start the local web server");
        }

        private void HttpLoop()
        {
            // Handles one request at a time on this single thread.
            while (!stopping && listener != null)
            {
                try
                {
                    // Blocks until a request arrives; listener.Stop in OnFormClosed makes it
                    // throw, and the two catches below end the loop.
                    var ctx = listener.GetContext();
                    try
                    {
                        Serve(ctx, serveRoot);
                    }
                    catch (Exception ex)
                    {
                        Log("serve error: " + ex.Message);
                    }
                }
                catch (System.Net.HttpListenerException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop keeps accepting.
                    Log("http loop error: " + ex.Message);
                }
            }
        }

        private void Serve(System.Net.HttpListenerContext ctx, string root)
        {
            string rawPath = ctx.Request.Url.AbsolutePath;
            Log("http request: " + rawPath);

            // An empty path maps to app/index.html; escapes are decoded, so "/app/main%20ui.js"
            // becomes "app/main ui.js".
            string urlPath = Uri.UnescapeDataString(rawPath.TrimStart('/'));
            if (string.IsNullOrEmpty(urlPath)) { urlPath = "app/index.html"; }

            // GetFullPath resolves "." and ".." segments, so the root test below compares
            // normalised paths; with root C:\src, /app/index.html becomes C:\src\app\index.html.
            string full = Path.GetFullPath(Path.Combine(root, urlPath.Replace('/', Path.DirectorySeparatorChar)));
            string rootFull = Path.GetFullPath(root);

            // A path outside the root or a missing file gets a plain-text 404.
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                Log("http 404: " + full);
                byte[] notFound = Encoding.UTF8.GetBytes("not found");
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                ctx.Response.ContentLength64 = notFound.Length;
                ctx.Response.OutputStream.Write(notFound, 0, notFound.Length);
                ctx.Response.Close();
                return;
            }

            byte[] body = File.ReadAllBytes(full);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = MimeFor(full);
            // no-store makes WebView2 fetch the files again on each load instead of reusing a
            // cached copy.
            ctx.Response.AddHeader("Cache-Control", "no-store");
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
            Log("http 200: " + urlPath + " (" + body.Length + " bytes)");
        }

        private static string MimeFor(string path)
        {
            // Lowercased so that .PNG and .png map alike; unknown extensions fall to octet-stream.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".woff": return "font/woff";
                case ".woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }

        private void ApplyDarkTitleBar()
        {
            try
            {
                int v = 1;
                // The size argument is the 4-byte size of the int value; the result is only
                // logged.
                int r = DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, sizeof(int));
                Log("dark title bar r=" + r);
            }
            catch (Exception ex)
            {
                Log("dark title bar failed: " + ex.Message);
            }
        }

        /// <summary>Appends to the host log. Best effort only.</summary>
        internal static void Log(string message)
        {
            try
            {
                // One shared log file in the temp folder, appended to across runs, with local-time
                // timestamps; it is called from both the UI and the HTTP thread.
                string logPath = Path.Combine(Path.GetTempPath(), "neon-host.log");
                string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message + Environment.NewLine;
                File.AppendAllText(logPath, line);
            }
            catch
            {
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Raising the flag first means HttpLoop exits even if another request slips through
            // before Stop takes effect.
            stopping = true;
            try { if (listener != null) listener.Stop(); } catch { }
            // closed.txt tells the other process that the window is gone; the constructor removes
            // it at the start of each run.
            try { WriteAtomic(closedPath, "closed"); } catch { }
            base.OnFormClosed(e);
        }
    }
}
