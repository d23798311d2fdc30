/*
 * Installs the product for the current user from one fixed-size dialog. The folder box is
 * prefilled from Product.DefaultDir. Clicking install copies each file named in Product.Files from
 * its Product.Payload stream into the chosen folder, copies the running setup assembly beside them
 * as the uninstaller, and writes the uninstall entry and the .tbal.json file association under
 * HKEY_CURRENT_USER. Shortcuts are attempted and the shell is notified. On success the same window
 * becomes a done page instead of closing; an exception on the way shows its message and leaves the
 * input page as it was.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeploBalansSetup
{
    internal class Wizard : Form
    {
        /// <summary>
        /// The link text ends with this URL, and a click opens it with Process.Start.
        /// </summary>
        const string WebView2Page = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        readonly Label heading = new Label();
        readonly Label info = new Label();
        readonly TextBox dir = new TextBox();
        readonly Button browse = new Button();
        readonly Button install = new Button();
        readonly Button cancel = new Button();

        public Wizard()
        {
            Text = "Встановлення — " + Product.Name;
            ClientSize = new Size(620, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The banner fills the first 200 pixels on the left, so every other control starts at
            // x = 220.
            Controls.Add(new Banner { Dock = DockStyle.Left, Width = 200 });

            heading.Text = "Встановлення програми " + Product.Name;
            heading.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            heading.SetBounds(220, 20, 380, 30);
            // A recorded install is replaced in place: DefaultDir offers its folder.
            if (Product.InstalledVersion != null)
                info.Text = "Уже встановлено версію " + Product.InstalledVersion + "; її буде замінено версією " + Product.Version + ".";
            // On a first install info has no text but still keeps its space in the layout.
            info.SetBounds(220, 60, 380, 40);
            var label = new Label { Text = "Папка встановлення:" };
            label.SetBounds(220, 110, 380, 20);
            dir.Text = Product.DefaultDir;
            dir.SetBounds(220, 132, 290, 24);
            browse.Text = "Огляд…";
            browse.SetBounds(516, 131, 84, 26);
            browse.Click += delegate
            {
                using (var dlg = new FolderBrowserDialog { SelectedPath = dir.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) dir.Text = dlg.SelectedPath;
            };
            Controls.AddRange(new Control[] { heading, info, label, dir, browse });
            // The runtime is only checked and offered as a download link; installing goes ahead
            // without it.
            if (!Product.WebView2Installed())
            {
                var link = new LinkLabel { Text = "Для роботи програми потрібен Microsoft Edge WebView2 Runtime. Завантажити: " + WebView2Page };
                // Only the trailing URL is clickable: the link starts at the text's full length
                // minus the URL's length and runs to the end.
                link.LinkArea = new LinkArea(link.Text.Length - WebView2Page.Length, WebView2Page.Length);
                link.SetBounds(220, 175, 380, 50);
                link.LinkClicked += delegate { try { Process.Start(WebView2Page); } catch { } };
                Controls.Add(link);
            }
            install.Text = "Встановити";
            install.SetBounds(410, 315, 95, 28);
            install.Click += delegate { Install(); };
            cancel.Text = "Скасувати";
            cancel.SetBounds(510, 315, 90, 28);
            cancel.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { install, cancel });
            // Enter starts the install and Esc closes the dialog.
            AcceptButton = install;
            CancelButton = cancel;
        }

        private void Install()
        {
            // Trimming makes a folder of blanks count as empty, so a single space gives the
            // warning and nothing is written.
            string folder = dir.Text.Trim();
            if (folder.Length == 0)
            {
                MessageBox.Show(this, "Вкажіть папку встановлення.", Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // When this returns false, the install stops before any folder or file is touched.
            if (!Product.WaitAppClosed(this)) return;
            try
            {
                // An existing folder is kept, and File.Create truncates any file already there, so
                // a reinstall overwrites in place.
                Directory.CreateDirectory(folder);
                foreach (string name in Product.Files)
                    using (Stream s = Product.Payload(name))
                    using (FileStream f = File.Create(Path.Combine(folder, name)))
                        s.CopyTo(f);
                // The setup itself stays behind as the uninstaller.
                File.Copy(typeof(Wizard).Assembly.Location, Path.Combine(folder, Product.Uninst), true);
                string exe = Path.Combine(folder, Product.Exe);
                string ico = Path.Combine(folder, "TeploBalans.ico");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Product.UninstKey))
                {
                    k.SetValue("DisplayName", Product.Name);
                    k.SetValue("DisplayVersion", Product.Version);
                    k.SetValue("Publisher", "GalteTro");
                    k.SetValue("InstallLocation", folder);
                    // The quotes keep a path with spaces whole. The setup is started with
                    // /uninstall to remove the program.
                    k.SetValue("UninstallString", "\"" + Path.Combine(folder, Product.Uninst) + "\" /uninstall");
                    k.SetValue("DisplayIcon", ico);
                }
                // The extension's default value names the ProgId. Under the ProgId's key, the open
                // command passes the chosen file as "%1" in quotes, so one argument survives
                // spaces.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.tbal.json"))
                    k.SetValue("", Product.ProgId);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Product.ProgId))
                {
                    k.SetValue("", "Розрахунок ТеплоБаланс");
                    using (RegistryKey i = k.CreateSubKey("DefaultIcon")) i.SetValue("", ico);
                    using (RegistryKey c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + exe + "\" \"%1\"");
                }
                // Without the WScript.Shell COM object (as under Mono) the shortcuts are passed over.
                foreach (string lnk in new[] { Product.DesktopLnk, Product.StartLnk })
                    try { Product.Shortcut(lnk, exe, ico); } catch { }
                Product.NotifyShell();
            }
            catch (Exception ex)
            {
                // Any failure in creating the folder, copying or writing the registry ends up
                // here. Files already written stay, and the form keeps its input page so another
                // folder can be tried.
                MessageBox.Show(this, "Не вдалося встановити програму:\n" + ex.Message,
                    Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            heading.Text = "Програму " + Product.Name + " встановлено";
            info.Text = "Її встановлено в папку " + folder;
            // Everything at y = 110 or lower is hidden except cancel: the folder label, box,
            // browse button, runtime link and install button. Only the heading and info are left
            // as the done page.
            foreach (Control c in Controls) if (c.Top >= 110 && c != cancel) c.Visible = false;
            // Cancel still only closes the form, so under its new label it ends the wizard.
            cancel.Text = "Готово";
        }
    }
}
