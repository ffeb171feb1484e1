/*
 * The launcher window driven through its own controls, as a player clicks them (it needs a
 * display: run the tests under xvfb-run).
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace Valbetra.Launcher.Tests;

/// <summary>
/// Builds MainForm in the test process on a Rig. The saved config marks the old-client question as
/// answered, so the offer only appears in the test that clears that flag.
/// </summary>
public sealed class Window : IDisposable
{
    private readonly Rig rig = new();
    private readonly Config cfg;

    public Window()
    {
        // What Application.Run gives the window: its awaits come back to this thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Paths.Use(rig.Root);
        cfg = new Config { UpdateBase = rig.Base, Api = rig.Base + "api/", OldClientAnswered = true };
        // Saved to Root so that Config.Load(rig.Root) and the window read the same endpoints.
        cfg.Save(rig.Root);
    }

    public void Dispose() => rig.Dispose();

    private MainForm Open(bool firstRun = false)
    {
        var form = new MainForm(cfg, firstRun);
        form.Show();
        return form;
    }

    /// <summary>
    /// Pumps the message loop with DoEvents every 20 ms, so continuations posted to the
    /// WindowsFormsSynchronizationContext run. It fails the test after 60 seconds.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "the window did not get there in time");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Opens the button's page first, as a player must.</summary>
    private static void Click(Button button)
    {
        // Selects each TabPage on the way up, so a button on a nested tab becomes visible.
        // DoEvents lets the switch take effect before the click.
        for (var c = button.Parent; c != null; c = c.Parent)
            if (c is TabPage page) ((TabControl)page.Parent!).SelectedTab = page;
        Application.DoEvents();
        button.PerformClick();
    }

    [Fact]
    public void SetupInstallsAndHandsOver()
    {
        var form = Open(firstRun: true);
        var dir = Path.Combine(rig.Dir, "installed");
        form.InstallDir.Text = dir;
        Click(form.Install);
        // The form is expected to start the installed copy with --wait-pid set to this test
        // process and then close itself. pgrep -f matches this full command line and exits 0 when
        // it finds it.
        var handedOver = $"{dir}/{Paths.ExeName} --wait-pid {Process.GetCurrentProcess().Id}";
        try
        {
            Until(() => form.IsDisposed);
            Assert.Equal(rig.Base, Config.Load(dir).UpdateBase);
            Assert.Equal(dir, Paths.RecordedInstall());
            using var found = Process.Start("pgrep", $"-f \"{handedOver}\"");
            found.WaitForExit();
            Assert.Equal(0, found.ExitCode);
        }
        finally
        {
            // Runs even when an assert fails, so the started copy and its install do not outlive
            // the test.
            Process.Start("pkill", $"-f \"{handedOver}\"").WaitForExit();
            Uninstaller.Finish(dir, new List<string>());
        }
    }

    [Fact]
    public void PlaysThenRepairs()
    {
        using var form = Open();
        Click(form.Play);
        // Signed out, so the client log must show no token.
        Until(() => form.Status.Text == "The game has ended.");
        Assert.Contains("name=- token=no", File.ReadAllText(Log.ClientLog!));
        File.WriteAllText(rig.Game("Cache/a.dat"), "damaged");
        Click(form.Repair);
        // Repair is disabled while it runs, so its Enabled flag coming back marks the end. The bar
        // must then stand at 100.
        Until(() => form.Repair.Enabled);
        Assert.Equal(("Updated to version 1.", 100), (form.Status.Text, form.Bar.Value));
        Assert.Equal("data v1", File.ReadAllText(rig.Game("Cache/a.dat")));
    }

    [Fact]
    public void SignsInAndOut()
    {
        using var form = Open();
        form.UserName.Text = "ann";
        form.Password.Text = "pw1";
        Click(form.SignIn);
        Until(() => form.AccountText.Text.Contains("name: ann"));
        Click(form.SignOut);
        Until(() => form.AccountText.Text == "Signed out.");
    }

    [Fact]
    public void SavesClientSettings()
    {
        using var form = Open();
        form.Settings.Text = "fps=60" + Environment.NewLine + "sound=off";
        Click(form.SaveSettings);
        // The text box lines are written as they are, one per line.
        Assert.Equal(new[] { "fps=60", "sound=off" }, File.ReadAllLines(ClientSettings.FilePath));
    }

    [Fact]
    public void SavesTheControllerMapping()
    {
        using var form = Open();
        form.Pad["act"].SelectedItem = "X";
        Click(form.SavePad);
        // Only act was chosen, so panel must be saved with an empty value.
        Assert.Equal(("X", ""), (PadConf.Read(rig.Game("pad.conf"))["act"], PadConf.Read(rig.Game("pad.conf"))["panel"]));
    }

    [Fact]
    public void ShowsTheLog()
    {
        using var form = Open();
        Log.Write("a line for the log view");
        Click(form.RefreshLog);
        Assert.Contains("a line for the log view", form.LogView.Text);
    }

    [Fact]
    public void OffersTheOldClientOnceAndStagesANewerLauncher()
    {
        // The marker file in rig.Dir names the old client's folder, and LOCALAPPDATA is pointed at
        // rig.Dir for this process so the window looks there. Launcher 9.9.9 is published so an
        // update is offered.
        File.WriteAllText(Path.Combine(rig.Dir, OldClient.Marker), Rig.OldClientIn(Path.Combine(rig.Dir, "old"), "act = B\n"));
        rig.Publish(1, "9.9.9");
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        Environment.SetEnvironmentVariable("LOCALAPPDATA", rig.Dir);
        cfg.OldClientAnswered = false;
        try
        {
            using (var form = Open())
            {
                Until(() => form.OldClientOffer.Visible);
                Click(form.ImportOld);
                Assert.Equal(("B", "B"), (PadConf.Read(rig.Game("pad.conf"))["act"], (string)form.Pad["act"].SelectedItem));
                Until(() => form.LauncherUpdate.Text.Contains("9.9.9"));
            }
            // A second window loaded from the saved config waits for the launcher update check, so
            // its startup checks have run. The offer must stay hidden, which shows the import
            // saved the answer.
            using var again = new MainForm(Config.Load(rig.Root), false);
            again.Show();
            Until(() => again.LauncherUpdate.Text.Length > 0);
            Assert.False(again.OldClientOffer.Visible);
        }
        finally { Environment.SetEnvironmentVariable("LOCALAPPDATA", local); }
    }

    [Fact]
    public void BringsAMinimizedWindowForward()
    {
        using var form = Open();
        form.WindowState = FormWindowState.Minimized;
        // A minimized window must come back to Normal.
        form.RestoreAndActivate();
        Assert.Equal(FormWindowState.Normal, form.WindowState);
    }
}
