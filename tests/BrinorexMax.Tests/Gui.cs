using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrinorexMax.Tests;

/// <summary>
/// Drives real windows: finds their controls, runs the message loop, and answers the modal dialogs
/// that a click opens.
/// </summary>
public static class Gui
{
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(control => match == null || match(control));

    public static void PumpUntil(Func<bool> done, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs the action and, in each modal dialog it opens, clicks the button captioned with the next
    /// answer; a dialog beyond the answers is closed. Returns each dialog's title and text.
    /// </summary>
    public static List<string> Answering(Action action, params string[] answers)
    {
        var shown = new List<string>();
        var pending = new Queue<string>(answers);
        var seen = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible && seen.Add(form)).ToList())
            {
                // Mono's MessageBox draws its text itself and keeps it in a field of its own.
                var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string
                    ?? string.Join("\n", All(dialog).OfType<RichTextBox>().Select(box => box.Text));
                shown.Add(dialog.Text + ": " + text.Replace("\r\n", "\n"));
                if (pending.Count == 0) dialog.Close();
                else
                {
                    var answer = pending.Dequeue();
                    Find<Button>(dialog, button => button.Text == answer).PerformClick();
                }
            }
        };
        timer.Start();
        action();
        return shown;
    }

    /// <summary>
    /// Starts a program's Main with these arguments and, once its first window is shown, hands it
    /// to whileOpen and closes it, which ends Main.
    /// </summary>
    public static void RunProgram(Assembly program, string[] args, Action<Form> whileOpen)
    {
        Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var window = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible);
            if (window == null) return;
            timer.Stop();
            try { whileOpen(window); }
            catch (Exception exception) { failure = exception; }
            finally { window.Close(); }
        };
        timer.Start();
        var main = program.EntryPoint!;
        main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { args });
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Creates a TRunner in an AppDomain whose base is baseFolder, as a program started from that
    /// folder has, hands it to run, and unloads the domain.
    /// </summary>
    public static TResult InDomain<TRunner, TResult>(string baseFolder, Func<TRunner, TResult> run) where TRunner : MarshalByRefObject
    {
        var domain = AppDomain.CreateDomain(typeof(TRunner).Name, null, new AppDomainSetup { ApplicationBase = baseFolder + "/" });
        try { return run((TRunner)domain.CreateInstanceFromAndUnwrap(typeof(TRunner).Assembly.Location, typeof(TRunner).FullName!)); }
        finally { AppDomain.Unload(domain); }
    }

    /// <summary>A folder of the test's own under the test HOME.</summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "tries", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
