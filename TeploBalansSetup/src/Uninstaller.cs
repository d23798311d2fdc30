using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeploBalansSetup
{
    internal static class Uninstaller
    {
        public static void Run(string[] args)
        {
            if (MessageBox.Show("Видалити програму " + Product.Name + " з комп'ютера?", Product.Name,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (!Product.WaitAppClosed(null)) return;
            // Without a recorded location, the uninstaller's own folder is the install folder.
            string dir = Product.InstalledDir ?? Path.GetDirectoryName(typeof(Uninstaller).Assembly.Location);
            foreach (string name in Product.Files) Delete(Path.Combine(dir, name));
            Delete(Product.DesktopLnk);
            Delete(Product.StartLnk);
            Registry.CurrentUser.DeleteSubKeyTree(Product.UninstKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Product.ProgId, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.tbal.json", false);
            // The window bounds and the WebView2 profile
            try { Directory.Delete(Product.DataDir, true); } catch { }
            // A running exe can't delete itself on Windows, and the folder then stays too.
            Delete(Path.Combine(dir, Product.Uninst));
            try { Directory.Delete(dir); } catch { }
            Product.NotifyShell();
            MessageBox.Show("Програму " + Product.Name + " видалено.", Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void Delete(string path)
        {
            try { File.Delete(path); } catch { }
        }
    }
}
