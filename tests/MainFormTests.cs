using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TeploBalans;
using Xunit;

// TeploBalans as Main starts it, with the WebView2 stand-in in place of the runtime
public class MainFormTests
{
    /// <summary>
    /// The folder that holds window.txt, the file the bounds test reads and overwrites.
    /// </summary>
    private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeploBalans");

    private static Ui Start(params string[] args) { return new Ui(typeof(MainForm).Assembly, args); }
    private static Form Main() { return Ui.Window(f => f is MainForm); }

    [Fact]
    public void LaunchFileIsPostedOnceAfterTheFirstNavigation()
    {
        string file = Path.Combine(Path.GetTempPath(), "Камера 1.tbal.json");
        File.WriteAllText(file, "{\"name\":\"Камера\"}");
        // "no-such-file" precedes the real file; the final count of exactly two lines shows it
        // posts nothing.
        using (var ui = Start("no-such-file", file))
        {
            // The first line is the open message, which arrives after MainForm's own first
            // navigation, before any action is typed.
            Ui.Wait(() => ui.Lines.Length == 1);
            ui.Type("navigate https://teplobalans.app/TeploBalans.html");
            // Stdin lines are acted on in order on the UI thread, so the echo of this menu proves
            // the navigate was handled. Exactly two lines then show that no second open message
            // followed.
            ui.Type("menu copy");
            Ui.Wait(() => ui.Lines.Length == 2);
            Assert.Equal(new[] { "{\"type\":\"open\",\"name\":\"Камера 1.tbal.json\",\"text\":\"{\\\"name\\\":\\\"Камера\\\"}\"}", "menu: copy" }, ui.Lines);
        }
    }

    [Fact]
    public void CaptionFollowsThePageTitle()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "other.html"), "<title>Інша &amp; сторінка</title>");
        using (var ui = Start())
        {
            Form main = Main();
            ui.Type("navigate https://teplobalans.app/other.html");
            // Wait polls the caption, read on the UI thread, every 50 ms up to 200 times (10 s)
            // until it matches.
            Ui.Wait(() => Ui.Do(main, () => main.Text) == "Інша & сторінка");
        }
    }

    [Fact]
    public void WindowBoundsAreKeptBetweenStarts()
    {
        string file = Path.Combine(DataDir, "window.txt");
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // The default is the working area inset by a sixteenth on each side: an area of 1920×1040
        // at 0,0 gives 120, 65, 1680, 910.
        var byDefault = new Rectangle(area.X + area.Width / 16, area.Y + area.Height / 16, area.Width * 7 / 8, area.Height * 7 / 8);
        // Disposing Ui closes the window, which writes window.txt; the trailing 0 records a normal
        // window state.
        using (var ui = Start()) { Form main = Main(); Ui.Do(main, () => main.Bounds = new Rectangle(40, 30, 900, 600)); }
        Assert.Equal("40 30 900 600 0", File.ReadAllText(file));
        using (var ui = Start()) { Form main = Main(); Assert.Equal(new Rectangle(40, 30, 900, 600), Ui.Do(main, () => main.Bounds)); }
        // missing, too small, off every screen
        foreach (string saved in new[] { null, "40 30 500 600 0", "-5000 30 900 600 0" })
        {
            // Each case must fall back to the default: no file, a width of 500, and a left edge of
            // -5000.
            if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            // A MainForm built but never shown tests what its constructor reads.
            using (var main = new MainForm(null)) Assert.Equal(byDefault, main.Bounds);
        }
        // Mono's window reports Normal once shown, so this one is read before
        File.WriteAllText(file, "40 30 900 600 1");
        // A final 1 restores the window maximized.
        using (var main = new MainForm(null)) Assert.Equal(FormWindowState.Maximized, main.WindowState);
    }

    [Fact]
    public void DownloadsAreSavedThroughTheDialog()
    {
        string dir = Path.Combine(Path.GetTempPath(), "saved");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // The folder starts empty so the file count at the end catches any extra write.
        Directory.CreateDirectory(dir);
        using (var ui = Start())
        {
            // the first filter adds its one extension; "all files" keeps the name as typed
            ui.Type("download calc.tbal.json {\"name\":\"A\"}");
            // Typing "house" under the first filter gives house.tbal.json.
            Ui.Press(Ui.Dialog("Зберегти розрахунок"), "Save", Path.Combine(dir, "house"));
            Ui.Wait(() => ui.Lines.Length == 1);
            ui.Type("download table.csv a;b");
            // Filter 2 is all files, so t.txt is kept exactly as typed.
            Ui.Press(Ui.Dialog("Експорт таблиці CSV"), "Save", Path.Combine(dir, "t.txt"), 2);
            Ui.Wait(() => ui.Lines.Length == 2);
            ui.Type("download calc.tbal.json x");
            // A cancelled save writes and posts nothing; the following menu line is a marker that
            // this download was handled.
            Ui.Press(Ui.Dialog("Зберегти розрахунок"), "Cancel");
            ui.Type("menu copy");
            Ui.Wait(() => ui.Lines.Length == 3);
            // The paths are joined with '/', as under Mono.
            Assert.Equal(new[] { "{\"type\":\"saved\",\"path\":\"" + dir + "/house.tbal.json\"}",
                "{\"type\":\"saved\",\"path\":\"" + dir + "/t.txt\"}", "menu: copy" }, ui.Lines);
        }
        Assert.Equal("{\"name\":\"A\"}", File.ReadAllText(Path.Combine(dir, "house.tbal.json")));
        Assert.Equal("a;b", File.ReadAllText(Path.Combine(dir, "t.txt")));
        Assert.Equal(2, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void ContextMenuKeepsOnlyEditItems()
    {
        using (var ui = Start())
        {
            // Only cut, copy, paste, selectAll and undo survive, in their order. The menu with no
            // edit items prints no line, so three menus give two lines.
            ui.Type("menu back cut reload copy print paste selectAll");
            ui.Type("menu reload print");
            ui.Type("menu undo");
            Ui.Wait(() => ui.Lines.Length == 2);
            Assert.Equal(new[] { "menu: cut copy paste selectAll", "menu: undo" }, ui.Lines);
        }
    }

    [Fact]
    public void OnlyTheAppsPagesLoadInTheWindow()
    {
        using (var ui = Start())
        {
            Form main = Main();
            // Wait polls until the CoreWebView2 exists on the control MainForm holds first.
            CoreWebView2 core = Ui.Wait(() => Ui.Do(main, () => ((WebView2)main.Controls[0]).CoreWebView2));
            var seen = new System.Collections.Generic.List<string>();
            Ui.Do(main, delegate
            {
                // these handlers run after MainForm's own
                core.NavigationStarting += (s, e) => seen.Add(e.Uri + (e.Cancel ? " cancelled" : ""));
                core.NewWindowRequested += (s, e) => seen.Add(e.Uri + (e.Handled ? " handled" : ""));
                return 0;
            });
            // blob: and data: addresses go through; another host or scheme is cancelled.
            foreach (string uri in new[] { "https://teplobalans.app/TeploBalans.html", "blob:https://teplobalans.app/1", "data:text/plain,1",
                                           "https://example.com/", "mailto:a@b.c" })
                ui.Type("navigate " + uri);
            ui.Type("newwindow https://example.com/n");
            // Six entries: five navigations and one new-window request.
            Ui.Wait(() => Ui.Do(main, () => seen.Count) == 6);
            Assert.Equal(new[] { "https://teplobalans.app/TeploBalans.html", "blob:https://teplobalans.app/1", "data:text/plain,1",
                                 "https://example.com/ cancelled", "mailto:a@b.c cancelled", "https://example.com/n handled" }, seen);
        }
    }

    [Fact]
    public void MissingRuntimeIsToldAndTheWindowCloses()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/no/such/folder");
        try
        {
            using (var ui = Start())
            {
                // Answering No to the dialog titled ТеплоБаланс must end the program within
                // Ended's 10 seconds.
                Ui.Press(Ui.Dialog("ТеплоБаланс"), "No");
                Assert.True(ui.Ended());
            }
        }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }
}
