/*
 * Runs the setup through Ui against Mono's registry in the tests' home folder. Install types a
 * temp folder into the wizard, clicks install and waits for the Готово button. The tests check the
 * installed files and registry values, that a blank folder installs nothing, and that the
 * uninstaller removes files, data folder and keys only after Yes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TeploBalansSetup;
using Xunit;

// The setup as its Main starts it; the registry is Mono's, in the tests' home folder
public class SetupTests
{
    /// <summary>
    /// The space and Cyrillic in the name test the quoting of paths in the registry command.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "Тепло Баланс");

    private static Ui Start(params string[] args) { return new Ui(typeof(Product).Assembly, args); }
    private static Form Wizard() { return Ui.Window(f => f is Wizard); }
    private static string Value(string key)
    {
        // Gives the key's default value, or null when the key is missing.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : (string)k.GetValue("");
    }
    // the folder field, read or set on the wizard's thread
    private static TextBox Field(Form w) { return Ui.Controls(w).OfType<TextBox>().First(); }

    private static void Install()
    {
        using (var ui = Start())
        {
            Form w = Wizard();
            Ui.Do(w, () => Field(w).Text = Dir);
            Ui.Press(w, "Встановити");
            // Готово appears only after a successful install relabels the cancel button.
            Ui.Wait(() => Ui.Do(w, () => Ui.Controls(w).OfType<Button>().Any(b => b.Text == "Готово")));
        }
    }

    [Fact]
    public void WizardInstallsIntoTheFolderGiven()
    {
        Install();
        foreach (string name in Product.Files)
            using (var payload = new MemoryStream())
            {
                Product.Payload(name).CopyTo(payload);
                Assert.Equal(payload.ToArray(), File.ReadAllBytes(Path.Combine(Dir, name)));
            }
        // The uninstaller is a byte-for-byte copy of the setup assembly.
        Assert.Equal(File.ReadAllBytes(typeof(Product).Assembly.Location), File.ReadAllBytes(Path.Combine(Dir, Product.Uninst)));
        Assert.Equal(Dir, Product.InstalledDir);
        Assert.Equal(Product.Version, Product.InstalledVersion);
        Assert.Equal(Product.ProgId, Value(@"Software\Classes\.tbal.json"));
        Assert.Equal("\"" + Path.Combine(Dir, Product.Exe) + "\" \"%1\"", Value(@"Software\Classes\" + Product.ProgId + @"\shell\open\command"));
        // a second run offers the recorded folder and names the installed version
        using (var ui = Start())
        {
            Form w = Wizard();
            Assert.Equal(Dir, Ui.Do(w, () => Field(w).Text));
            // On a second run the info label names the installed version.
            Assert.Contains(Ui.Controls(w), c => c.Text.Contains("версію " + Product.Version));
        }
    }

    [Fact]
    public void EmptyFolderInstallsNothing()
    {
        // Clears any earlier install, so InstalledDir stays null unless this run records one.
        Registry.CurrentUser.DeleteSubKeyTree(Product.UninstKey, false);
        using (var ui = Start())
        {
            Form w = Wizard();
            Ui.Do(w, () => Field(w).Text = " ");
            Ui.Press(w, "Встановити");
            // Dismisses the warning; the wizard stays open until Dispose closes it.
            Ui.Press(Ui.Dialog(Product.Name), "OK");
        }
        Assert.Null(Product.InstalledDir);
    }

    [Fact]
    public void UninstallerRemovesWhatWasInstalledOnlyWhenAnsweredYes()
    {
        Install();
        Directory.CreateDirectory(Product.DataDir);
        File.WriteAllText(Path.Combine(Product.DataDir, "window.txt"), "0 0 800 600 0");
        // Both "/UNINSTALL" and "/uninstall" start the uninstaller; answering No leaves everything
        // in place.
        using (var ui = Start("/UNINSTALL"))
        {
            Ui.Press(Ui.Dialog(Product.Name), "No");
            Assert.True(ui.Ended());
        }
        Assert.True(File.Exists(Path.Combine(Dir, Product.Exe)));
        using (var ui = Start("/uninstall"))
        {
            Ui.Press(Ui.Dialog(Product.Name), "Yes");
            // Files go only after Yes; waiting for the exe to vanish comes before looking for the
            // closing dialog.
            Ui.Wait(() => !File.Exists(Path.Combine(Dir, Product.Exe)));
            Ui.Press(Ui.Dialog(Product.Name), "OK");
            Assert.True(ui.Ended());
        }
        // Under Mono the uninstaller's own copy can be deleted, so the folder itself goes too.
        Assert.False(Directory.Exists(Dir));
        Assert.False(Directory.Exists(Product.DataDir));
        Assert.Null(Product.InstalledDir);
        Assert.Null(Value(@"Software\Classes\.tbal.json"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Product.ProgId));
    }
}
