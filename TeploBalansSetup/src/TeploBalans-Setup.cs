/*
 * A setup program's entry point, install metadata and a branded banner control. Main sends a
 * "/uninstall" argument to Uninstaller.Run and otherwise runs the Wizard form. Product holds the
 * shared constants and helpers: per-user registry lookups under the uninstall key, embedded
 * payload streams, running-process and WebView2 runtime checks, and .lnk creation through
 * late-bound COM. Banner reads its logo from the same payload resources and paints a DPI-scaled
 * gradient header.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeploBalansSetup
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The flag is matched case-insensitively at any position, so "/UNINSTALL" also works;
            // the return keeps the wizard from opening afterwards.
            if (args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase))
            {
                Uninstaller.Run(args);
                return;
            }
            Application.Run(new Wizard());
        }
    }

    internal static class Product
    {
        public const string Name = "ТеплоБаланс";
        public const string Version = "1.1.0";
        public const string Exe = "TeploBalans.exe";
        public const string Uninst = "Uninstall.exe";
        public const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TeploBalans";
        public const string ProgId = "TeploBalans.Project";

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, int flags, IntPtr a, IntPtr b);

        /// <summary>
        /// Returns null when the key is missing or InstallLocation is not a string value, because
        /// the as cast yields null.
        /// </summary>
        public static string InstalledDir
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey))
                    return k == null ? null : k.GetValue("InstallLocation") as string;
            }
        }
        public static string InstalledVersion
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey))
                    return k == null ? null : k.GetValue("DisplayVersion") as string;
            }
        }
        /// <summary>
        /// An existing install's recorded folder wins; otherwise the path is
        /// LocalApplicationData\Programs\TeploBalans.
        /// </summary>
        public static string DefaultDir
        {
            get
            {
                return InstalledDir ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "TeploBalans");
            }
        }
        public static string DesktopLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ТеплоБаланс.lnk"); } }
        public static string StartLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ТеплоБаланс.lnk"); } }
        /// <summary>
        /// A per-user folder kept apart from the install folder under LocalApplicationData.
        /// </summary>
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeploBalans"); } }

        public static readonly string[] Files = { Exe, "TeploBalans.html", "TeploBalans.ico",
            "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };

        /// <summary>
        /// Resource names carry a "payload." prefix, so Payload("logo.png") opens
        /// "payload.logo.png". A missing resource gives null, which Banner checks for.
        /// </summary>
        public static Stream Payload(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload." + name);
        }
        public static bool AppRunning()
        {
            // The process name is given without ".exe". Any matching process, even one in another
            // session, counts as running.
            return Process.GetProcessesByName("TeploBalans").Length > 0;
        }
        public static bool WebView2Installed()
        {
            // Three locations are probed: the 32-bit registry view on a 64-bit machine, the native
            // machine-wide key and the per-user key. Keys that do not exist come back as null.
            RegistryKey[] roots = {
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
                Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")
            };
            foreach (RegistryKey k in roots)
            {
                // Each opened key is disposed inside the loop, including those skipped after an
                // early return.
                using (k)
                {
                    if (k == null) continue;
                    string v = k.GetValue("pv") as string;
                    if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return true;
                }
            }
            return false;
        }

        public static void Shortcut(string lnk, string target, string icon)
        {
            // Late binding through the ProgID needs no interop assembly. Every shortcut property
            // is set by name on the object that CreateShortcut returns, and nothing reaches disk
            // until Save.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type s = sc.GetType();
            s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            s.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { "" });
            s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            // The ",0" suffix picks the first icon in the file, for example "…\TeploBalans.ico,0".
            s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon + ",0" });
            s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Розрахунок теплопритоків холодильних камер" });
            s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            // Releasing both COM objects here frees them right away instead of waiting for
            // finalization.
            Marshal.FinalReleaseComObject(sc);
            Marshal.FinalReleaseComObject(shell);
        }
        public static void NotifyShell()
        {
            // Any failure of the native call is swallowed so that install or uninstall steps
            // continue.
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
        /// <summary>
        /// Repeats the check after each Retry. Cancel, or closing the box, returns false. True
        /// means no matching process remains.
        /// </summary>
        public static bool WaitAppClosed(IWin32Window owner)
        {
            while (AppRunning())
            {
                if (MessageBox.Show(owner, "Програма ТеплоБаланс зараз відкрита. Закрийте її і натисніть «Повторити».",
                    Name, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) != DialogResult.Retry)
                    return false;
            }
            return true;
        }
    }

    internal class Banner : Panel
    {
        readonly Image logo;
        public Banner()
        {
            // Full user painting with buffering avoids flicker, and ResizeRedraw repaints the
            // whole gradient when the size changes.
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // If the logo resource is absent, the banner still paints without it. GDI+ needs a
            // bitmap's stream open while it draws, so the logo is copied before the stream closes.
            using (Stream s = Product.Payload("logo.png"))
                if (s != null) using (Bitmap b = new Bitmap(s)) logo = new Bitmap(b);
        }
        protected override void Dispose(bool disposing)
        {
            // Only the logo copy owned by the banner is released here.
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The 65-degree brush gets a three-stop blend that replaces its two endpoint colours,
            // with the middle blue at 55% of the way.
            using (LinearGradientBrush br = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(11, 44, 87), Color.FromArgb(21, 159, 196), 65f))
            {
                ColorBlend cb = new ColorBlend();
                cb.Colors = new[] { Color.FromArgb(11, 44, 87), Color.FromArgb(21, 87, 176), Color.FromArgb(21, 159, 196) };
                cb.Positions = new[] { 0f, 0.55f, 1f };
                br.InterpolationColors = cb;
                g.FillRectangle(br, ClientRectangle);
            }
            // All layout scales with DPI. At 144 DPI, k is 1.5, so r is 51 and the circle centre
            // sits 138 pixels down.
            float k = g.DpiX / 96f;
            float cx = Width / 2f;
            float r = 34f * k;
            float top = 92f * k;
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(36, 255, 255, 255)))
                g.FillEllipse(glow, cx - r * 1.55f, top - r * 1.55f, r * 3.1f, r * 3.1f);
            if (logo != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, cx - r * 1.3f, top - r * 1.3f, r * 2.6f, r * 2.6f);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
            {
                using (Font f1 = new Font("Segoe UI Semibold", 15f))
                    g.DrawString("ТеплоБаланс", f1, Brushes.White, new RectangleF(0, top + r * 1.8f, Width, 40f * k), sf);
                using (Font f2 = new Font("Segoe UI", 8.5f))
                using (SolidBrush sub = new SolidBrush(Color.FromArgb(215, 255, 255, 255)))
                {
                    g.DrawString("Розрахунок теплопритоків\nхолодильних камер", f2, sub,
                        new RectangleF(10f * k, top + r * 1.8f + 34f * k, Width - 20f * k, 60f * k), sf);
                    // The footer sits 52k above the bottom edge and shows the Version constant.
                    g.DrawString("GalteTro · galtetro.example\nВерсія " + Product.Version, f2, sub,
                        new RectangleF(0, Height - 52f * k, Width, 44f * k), sf);
                }
            }
        }
    }
}
