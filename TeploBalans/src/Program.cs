/*
 * Runs a local HTML page inside a WebView2 control hosted in a Windows Forms window. Main sets DPI
 * awareness, picks the first file argument that exists and passes it to MainForm. MainForm's Load
 * handler runs Init, which creates the browser environment, maps the program folder to a virtual
 * https host and wires the events. After navigation completes, the pending file is read and posted
 * to the page as JSON. Downloads the page starts go through a save dialog, and the result returns
 * to the page as a "saved" or "error" message. Window bounds are read from a text file before the
 * window shows and written back when it closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TeploBalans
{
    internal static class Program
    {
        // Per-monitor v2 DPI awareness, with the older call as a fallback
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Per-monitor v2 means each MONITOR has its own scaling.
            try
            {
                // If the newer call is missing from user32, an EntryPointNotFoundException sends
                // control to the catch. A false return means the call exists but refused, so the
                // system-wide call is tried instead.
                if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                    SetProcessDPIAware();              // fallback: acceptable
            }
            catch
            {
                // If both calls fail, the error is ignored and the window runs with default
                // scaling.
                try { SetProcessDPIAware(); } catch { }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the first argument that names an existing file is used, as a full path. With no
            // such argument, file stays null and no file is opened.
            string file = null;
            foreach (string a in args)
                if (File.Exists(a)) { file = Path.GetFullPath(a); break; }
            Application.Run(new MainForm(file));
        }
    }

    internal class MainForm : Form
    {
        private const string Host = "teplobalans.app";
        private readonly WebView2 web;
        private readonly string appDir;
        private readonly string dataDir;
        /// <summary>
        /// Holds the launch file until the first navigation completes, then is cleared.
        /// </summary>
        private string openFile;
        /// <summary>
        /// This is the last folder read from or saved to. While it is null, the save dialog starts
        /// in Documents.
        /// </summary>
        private string lastDir;

        public MainForm(string file)
        {
            openFile = file;
            appDir = Path.GetDirectoryName(Application.ExecutablePath);
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeploBalans");
            Text = "ТеплоБаланс";
            string ico = Path.Combine(appDir, "TeploBalans.ico");
            Icon = File.Exists(ico) ? new Icon(ico) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(0xEE, 0xF2, 0xF7);
            // Manual start position keeps Windows from moving the Location that LoadBounds
            // restores.
            StartPosition = FormStartPosition.Manual;
            LoadBounds();

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);

            // Init must run after the form has a handle, so it is started from Load. Init catches
            // its own startup failures and closes the form.
            Load += async delegate { await Init(); };
            FormClosing += delegate { SaveBounds(); };
        }

        private async Task Init()
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                // Cache and storage for the browser profile go into the per-user data folder, not
                // the program folder.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(dataDir, "WebView2"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(this,
                    "Для роботи програми потрібен компонент Microsoft Edge WebView2 Runtime " +
                    "(у Windows 10/11 він зазвичай уже є).\n\nВідкрити сторінку завантаження?",
                    "ТеплоБаланс", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Closing the main form ends Application.Run, and with it the program.
                Close();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не вдалося запустити вікно програми:\n" + ex.Message,
                    "ТеплоБаланс", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var cw = web.CoreWebView2;
            // With browser accelerator keys off, shortcuts such as reload, find and print are not
            // handled by the page.
            cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.AreDevToolsEnabled = false;

            // The page and its libraries are served from the program folder.
            cw.SetVirtualHostNameToFolderMapping(Host, appDir, CoreWebView2HostResourceAccessKind.DenyCors);

            // The window caption follows the page's title.
            cw.DocumentTitleChanged += delegate { Text = cw.DocumentTitle; };
            cw.DownloadStarting += OnDownload;
            cw.ContextMenuRequested += OnContextMenu;               // our own, minimal — clutter removed
            cw.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;                                   // external links — into the browser
                OpenExternal(e.Uri);
            };
            cw.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Only pages from the virtual host, plus blob: and data: URLs, load inside the
                // window. Every other navigation is cancelled and handed to OpenExternal.
                if (e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase) ||
                    e.Uri.StartsWith("blob:") || e.Uri.StartsWith("data:")) return;
                e.Cancel = true;                                    // the window never leaves the app
                OpenExternal(e.Uri);
            };
            cw.NavigationCompleted += delegate {
                // The path is copied and the field nulled before SendOpen runs. This opens the
                // launch file once, even if a later navigation such as a reload completes.
                if (openFile != null) { string f = openFile; openFile = null; SendOpen(f); }
            };
            cw.Navigate("https://" + Host + "/TeploBalans.html");
        }

        private static void OpenExternal(string uri)
        {
            if (uri == null) return;
            // Only http and https addresses go to the default browser. Other schemes are dropped,
            // and errors from starting the browser are ignored.
            if (uri.StartsWith("http://") || uri.StartsWith("https://"))
                try { Process.Start(uri); } catch { }
        }

        private void OnDownload(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // The deferral holds WebView2's decision until the dialog closes. BeginInvoke lets
            // this handler return before the modal dialog runs. The finally block releases the
            // deferral on every path, including cancel and exception.
            var def = e.GetDeferral();
            BeginInvoke(new Action(delegate
            {
                try
                {
                    string name = Path.GetFileName(e.ResultFilePath);
                    // The page's suggested name picks the mode. "table.csv" becomes a CSV export
                    // with default extension ".csv". Any other name, such as "calc.tbal.json", is
                    // saved as a calculation.
                    bool csv = name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                    string defExt = csv ? ".csv" : ".tbal.json";
                    using (var dlg = new SaveFileDialog())
                    {
                        dlg.Title = csv ? "Експорт таблиці CSV" : "Зберегти розрахунок";
                        dlg.Filter = csv ? "Таблиця CSV (*.csv)|*.csv|Усі файли (*.*)|*.*"
                                         : "Розрахунок ТеплоБаланс (*.tbal.json)|*.tbal.json|Усі файли (*.*)|*.*";
                        dlg.FileName = name;
                        dlg.AddExtension = false;                   // defeat Windows' automatic extension games
                        dlg.InitialDirectory = lastDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        if (dlg.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                        string path = dlg.FileName;
                        // Extensions are only added with the first filter. For example, "house"
                        // becomes "house.tbal.json", and "house.tbal.json" gets nothing added.
                        // With "All files" (index 2), the name is kept exactly as typed.
                        if (dlg.FilterIndex == 1 && !path.EndsWith(defExt, StringComparison.OrdinalIgnoreCase))
                            path += defExt;                         // we attach exactly ONE extension ourselves
                        lastDir = Path.GetDirectoryName(path);
                        // The save dialog already asks before overwriting, so an existing file is
                        // removed before the download writes to the same path.
                        if (File.Exists(path)) File.Delete(path);
                        e.ResultFilePath = path;
                        // Setting Handled hides WebView2's own download UI.
                        e.Handled = true;
                        var op = e.DownloadOperation;
                        // The page learns whether the write completed or was interrupted. Post
                        // moves the call to the UI thread if the event arrives elsewhere.
                        op.StateChanged += delegate
                        {
                            if (op.State == CoreWebView2DownloadState.Completed) Post(Msg("saved", "path", path));
                            else if (op.State == CoreWebView2DownloadState.Interrupted) Post(Msg("error", "path", path));
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any exception cancels the download, so no file is written.
                    e.Cancel = true;
                    MessageBox.Show(this, "Не вдалося зберегти файл:\n" + ex.Message,
                        "ТеплоБаланс", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { def.Complete(); }
            }));
        }

        // ---- own context menu: Cut/Copy/Paste/Select all only — no Reload/Print/View source ----
        private void OnContextMenu(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // These are WebView2 context-menu item names. All other items are removed. The loop
            // runs backward so RemoveAt doesn't shift entries not yet checked.
            var keep = new HashSet<string> { "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "undo", "redo" };
            IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
            for (int i = items.Count - 1; i >= 0; i--)
                if (!keep.Contains(items[i].Name)) items.RemoveAt(i);
            // Handled with no items means no menu appears at all, for example on a right-click
            // with no editable text.
            if (items.Count == 0) e.Handled = true;                 // nothing left — suppress
        }

        // ---- native JSON <-> app messages ----
        private static Dictionary<string, object> Msg(string type, string key, object val)
        {
            // Builds a dictionary that serializes as a JSON object, e.g.
            // {"type":"saved","path":"C:\\t.csv"}. Callers may add more keys before posting it.
            var d = new Dictionary<string, object>();
            d["type"] = type; d[key] = val;
            return d;
        }
        private void Post(object o)
        {
            // The message must be posted from the UI thread, so Post re-queues itself there when
            // called from another thread.
            if (InvokeRequired) { BeginInvoke(new Action(delegate { Post(o); })); return; }
            // The serializer's default length limit would reject large file text in "open"
            // messages, so the limit is raised to int.MaxValue.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            web.CoreWebView2.PostWebMessageAsJson(js.Serialize(o));
        }
        private void SendOpen(string path)
        {
            try
            {
                var d = Msg("open", "name", Path.GetFileName(path));
                // The whole file is read as UTF-8 and sent unparsed. lastDir changes only if the
                // read succeeds.
                d["text"] = File.ReadAllText(path, System.Text.Encoding.UTF8);
                lastDir = Path.GetDirectoryName(path);
                Post(d);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не вдалося прочитати файл:\n" + ex.Message,
                    "ТеплоБаланс", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        // ---- remember the window between launches ----
        private string BoundsFile { get { return Path.Combine(dataDir, "window.txt"); } }
        private void LoadBounds()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            // The default is a centred rectangle 7/8 the size of the primary working area. For
            // example, a 1920×1040 area at 0,0 gives X 120, Y 65, width 1680, height 910.
            var rect = new Rectangle(area.X + area.Width / 16, area.Y + area.Height / 16,
                                     area.Width * 7 / 8, area.Height * 7 / 8);
            bool max = false;
            try
            {
                // The file holds "X Y Width Height M", separated by spaces, where M is "1" for
                // maximized. A missing file, too few fields or non-numeric values throw, and the
                // catch keeps the defaults.
                string[] p = File.ReadAllText(BoundsFile).Split(' ');
                var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                // The saved rectangle is used only if it touches some screen's working area and is
                // at least 600×400. A window left on a monitor that is now disconnected comes back
                // at the default size.
                foreach (var s in Screen.AllScreens)        // only if it is actually visible somewhere
                    if (s.WorkingArea.IntersectsWith(r) && r.Width >= 600 && r.Height >= 400) { rect = r; break; }
                max = p.Length > 4 && p[4] == "1";
            }
            catch { }
            Bounds = rect;                                  // BEFORE the MinimumSize change, so it cannot clamp
            MinimumSize = new Size(800, 520);
            // Maximizing only after Bounds is set means restoring the window later brings back the
            // saved normal size.
            if (max) WindowState = FormWindowState.Maximized;
        }
        private void SaveBounds()
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                // When maximized or minimized, Bounds describes that state, so RestoreBounds
                // supplies the normal rectangle. A minimized window is saved with M "0".
                var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllText(BoundsFile, r.X + " " + r.Y + " " + r.Width + " " + r.Height + " " +
                                              (WindowState == FormWindowState.Maximized ? "1" : "0"));
            }
            catch { }
        }
    }
}
