using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace LPGuardians.Tests;

// Mono WinForms has one driver per process: every UI test runs alone, after the parallel ones.
[CollectionDefinition("Ui", DisableParallelization = true)]
public class UiCollection
{
}

/// <summary>
/// Runs the program's main form (Program.CreateMainForm; Demo mode, or ReadOnly against the stand-ins)
/// over fresh data and credential files, and drives a script on the UI thread once the form is shown.
/// Failures of the script and exceptions the UI thread reports fail the test.
/// </summary>
internal static class UiRunner
{
    public static void Run(Func<Form1, Task> script, Action? beforeForm = null, bool readOnly = false)
    {
        string dir = Path.Combine(Path.GetTempPath(), "lpg-ui-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string? savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string? savedCredentials = Environment.GetEnvironmentVariable("LP_GUARDIANS_CREDENTIALS_FILE");
        string? savedMode = Environment.GetEnvironmentVariable("LP_GUARDIANS_DATA_MODE");
        string? savedWallet = Environment.GetEnvironmentVariable("KRYSTAL_WALLET_ADDRESS");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("LP_GUARDIANS_CREDENTIALS_FILE", Path.Combine(dir, "credentials"));
        // Only the stored settings name a wallet.
        Environment.SetEnvironmentVariable("LP_GUARDIANS_DATA_MODE", readOnly ? "ReadOnly" : null);
        Environment.SetEnvironmentVariable("KRYSTAL_WALLET_ADDRESS", null);
        Exception? failure = null;
        var finished = new ManualResetEventSlim();
        ThreadExceptionEventHandler onThreadException = (_, e) => failure ??= e.Exception;
        UiThread.Value.BeginInvoke(new Action(() =>
        {
            Application.ThreadException += onThreadException;
            try
            {
                Assert.StartsWith(dir, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                beforeForm?.Invoke();
                Form1 form = Program.CreateMainForm();
                form.FormClosed += (_, _) => finished.Set();
                form.Shown += async (_, _) =>
                {
                    try
                    {
                        await script(form);
                    }
                    catch (Exception exception)
                    {
                        failure ??= exception;
                    }
                    finally
                    {
                        // A dialog still open is closed first: the main form closes only once no modal loop runs.
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).Reverse().ToList())
                            await Close(open);
                        form.Close();
                        Application.ThreadException -= onThreadException;
                    }
                };
                form.Show();
            }
            catch (Exception exception)
            {
                failure ??= exception;
                Application.ThreadException -= onThreadException;
                finished.Set();
            }
        }));
        bool closed = finished.Wait(TimeSpan.FromSeconds(90));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedData);
        Environment.SetEnvironmentVariable("LP_GUARDIANS_CREDENTIALS_FILE", savedCredentials);
        Environment.SetEnvironmentVariable("LP_GUARDIANS_DATA_MODE", savedMode);
        Environment.SetEnvironmentVariable("KRYSTAL_WALLET_ADDRESS", savedWallet);
        Assert.True(closed, "the form did not close within 90 s");
        try { Directory.Delete(dir, true); } catch (IOException) { }
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Mono's WindowsFormsSynchronizationContext posts every continuation to one control, made on the
    // first thread that uses it; so all forms of the tests live on this one UI thread, which runs
    // for the whole test process.
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    public static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>The non-empty texts of the tree, one a line, in tree order.</summary>
    public static string Texts(Control root)
        => string.Join("\n", All(root).Select(c => c.Text).Where(t => !string.IsNullOrWhiteSpace(t)));

    public static T Find<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().FirstOrDefault(c => c.Text == text)
           ?? throw new Xunit.Sdk.XunitException($"no {typeof(T).Name} \"{text}\" in:\n{Texts(root)}");

    /// <summary>Clicks a sidebar button and waits for the page's own asynchronous loads.</summary>
    public static async Task Open(Form1 form, string sidebarText)
    {
        Find<Button>(form, sidebarText).PerformClick();
        await Settle();
    }

    public static Task Settle(int milliseconds = 300) => Task.Delay(milliseconds);

    /// <summary>Waits, on the UI thread, until the condition holds (a read of the stand-ins, say).</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        for (int i = 0; i < 300 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition(), "still waiting for: " + what);
    }

    /// <summary>
    /// Starts a click that opens a modal dialog and returns the dialog once it is shown; the click
    /// runs from the message queue, so the script goes on inside the dialog's modal loop.
    /// </summary>
    public static async Task<Form> OpenDialog(Form1 form, Control trigger)
    {
        var before = Application.OpenForms.Cast<Form>().ToList();
        form.BeginInvoke(new Action(() => ((Button)trigger).PerformClick()));
        for (int i = 0; i < 200; i++)
        {
            await Task.Delay(50);
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
            if (dialog is not null)
            {
                await Settle();
                return dialog;
            }
        }

        throw new Xunit.Sdk.XunitException($"no dialog opened by \"{trigger.Text}\"");
    }

    /// <summary>Closes a dialog and waits until its modal loop has returned.</summary>
    public static async Task Close(Form dialog)
    {
        dialog.DialogResult = DialogResult.Cancel;
        dialog.Close();
        for (int i = 0; i < 100 && Application.OpenForms.Cast<Form>().Contains(dialog); i++)
            await Task.Delay(50);
        await Settle();
    }
}
