/*
 * Stands in for the WebView2 runtime (the Edge browser engine behind Microsoft.Web.WebView2.Core),
 * which these machines lack; it renders nothing. What the page would receive is printed on standard
 * output, one message a line; what a person does inside the page is read from standard input, one
 * action a line (README): navigate URL, newwindow URL, download NAME TEXT, menu ITEM ITEM...
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The options argument is ignored here, while the real CreateAsync applies them to the
        /// environment it creates.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // As with the real runtime, the variable names the browser's folder when no folder is given.
            string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(browser) && !Directory.Exists(browser))
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + browser);
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags change nothing in this stub; in the real control they switch the browser's
        /// keys, status bar and developer tools.
        /// </summary>
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete() { done(); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuItem
    {
        public string Name { get; internal set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> StateChanged;
        internal void SetState(CoreWebView2DownloadState state)
        {
            State = state;
            if (StateChanged != null) StateChanged(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal Action Resume;
        internal bool Deferred;
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new CoreWebView2DownloadOperation();
        public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral(Resume); }
    }

    public class CoreWebView2
    {
        private readonly Action<Action> post;
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // post runs an action on the UI thread of the control that owns this CoreWebView2
        internal CoreWebView2(Action<Action> post)
        {
            this.post = post;
            new Thread(ReadActions) { IsBackground = true }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; }
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The access kind is ignored in this stub, unlike the real mapping, which uses it to
        /// decide whether pages of other origins may load the folder's files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }

        /// <summary>
        /// This stub raises NavigationStarting and NavigationCompleted before Navigate returns and
        /// loads only mapped https files, while the real control navigates asynchronously and loads
        /// any reachable address.
        /// </summary>
        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, start);
            if (start.Cancel) return;
            // Only https://HOST/PATH of a mapped host is read; anything else completes unsuccessfully.
            string html = null;
            try
            {
                var u = new Uri(uri);
                if (u.Scheme == "https")
                    html = File.ReadAllText(Path.Combine(hosts[u.Host], Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
            }
            catch { }
            Match title = Regex.Match(html ?? "", "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (title.Success)
            {
                DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            }
            if (NavigationCompleted != null)
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(webMessageAsJson);
        }

        private void ReadActions()
        {
            TextReader input = Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string action = line;
                post(delegate { Act(action); });
            }
        }

        private void Act(string line)
        {
            string[] p = line.Split(new[] { ' ' }, 3);
            string arg = p.Length > 1 ? p[1] : "";
            if (p[0] == "navigate") Navigate(arg);
            else if (p[0] == "newwindow")
            {
                if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = arg });
            }
            else if (p[0] == "download") Download(arg, p.Length > 2 ? p[2] : "");
            else if (p[0] == "menu")
            {
                var e = new CoreWebView2ContextMenuRequestedEventArgs();
                string[] items = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < items.Length; i++) e.MenuItems.Add(new CoreWebView2ContextMenuItem { Name = items[i] });
                if (ContextMenuRequested != null) ContextMenuRequested(this, e);
                if (!e.Handled)
                {
                    var names = new List<string>();
                    foreach (var item in e.MenuItems) names.Add(item.Name);
                    Console.WriteLine("menu: " + string.Join(" ", names));
                }
            }
        }

        private void Download(string name, string text)
        {
            var e = new CoreWebView2DownloadStartingEventArgs
            {
                ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name)
            };
            // The file is written once the handler, or the deferral it took, lets the download go on.
            e.Resume = delegate
            {
                if (e.Cancel) return;
                try { File.WriteAllText(e.ResultFilePath, text); }
                catch { e.DownloadOperation.SetState(CoreWebView2DownloadState.Interrupted); return; }
                e.DownloadOperation.SetState(CoreWebView2DownloadState.Completed);
            };
            if (DownloadStarting != null) DownloadStarting(this, e);
            if (!e.Deferred) e.Resume();
        }
    }
}
