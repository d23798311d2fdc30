using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts a program's Main on a UI thread of its own, as a person starts it, and works its windows
// from the test's thread as a person would. Lines typed with Type arrive on standard input;
// standard output is kept in Out.
internal class Ui : IDisposable
{
    public readonly StringWriter Out = new StringWriter();
    private readonly TextWriter stdout = Console.Out;
    private readonly BlockingCollection<string> typed = new BlockingCollection<string>();
    private readonly Thread thread;

    private class Typing : TextReader
    {
        private readonly BlockingCollection<string> lines;
        public Typing(BlockingCollection<string> lines) { this.lines = lines; }
        public override string ReadLine() { return lines.Take(); }
    }

    public Ui(Assembly program, params string[] args)
    {
        Console.SetOut(Out);
        Console.SetIn(new Typing(typed));
        thread = new Thread(delegate () { program.EntryPoint.Invoke(null, new object[] { args }); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public string[] Lines { get { return Out.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); } }
    public void Type(string line) { typed.Add(line); }
    public bool Ended() { return thread.Join(10000); }

    public static T Wait<T>(Func<T> value)
    {
        for (int i = 0; i < 200; i++)
        {
            T v = value();
            if (!EqualityComparer<T>.Default.Equals(v, default(T))) return v;
            Thread.Sleep(50);
        }
        throw new TimeoutException();
    }

    // The first open window that fits, once there is one
    public static Form Window(Func<Form, bool> fits)
    {
        return Wait(delegate
        {
            try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && fits(f)); }
            catch (InvalidOperationException) { return null; }
        });
    }
    public static Form Dialog(string title) { return Window(f => f.Modal && f.Text == title); }

    public static T Do<T>(Form f, Func<T> action) { return (T)f.Invoke(action); }
    public static IEnumerable<Control> Controls(Control c)
    {
        foreach (Control x in c.Controls) { yield return x; foreach (Control y in Controls(x)) yield return y; }
    }

    // Clicks the button of f, without waiting for what the click opens; in a file dialog, a name is
    // typed and a filter picked first.
    public static void Press(Form f, string button, string name = null, int filter = 1)
    {
        f.BeginInvoke(new Action(delegate
        {
            var all = Controls(f).ToList();
            if (name != null)
            {
                // Mono's file dialog holds the filter box, then the name box
                var boxes = all.Where(c => c.GetType() == typeof(ComboBox)).Cast<ComboBox>().ToList();
                boxes[0].SelectedIndex = filter - 1;
                boxes[1].Text = name;
            }
            all.OfType<Button>().First(b => b.Text == button).PerformClick();
        }));
    }

    public void Dispose()
    {
        // Closes every open window, again while the program still runs
        while (!thread.Join(300))
            Window(f => true).BeginInvoke(new Action(delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            }));
        Console.SetOut(stdout);
    }
}
