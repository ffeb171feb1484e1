/*
 * The launcher window, built in code. From outside an install it is the setup page: pick a
 * folder and shortcuts, install, then hand over to the installed copy. In an installed copy it has
 * Play and Repair with the update's progress, sign-in and the account summary, the client
 * settings, the controller mapping and the log, and when it opens it offers the old client's
 * controller settings once and checks for a newer launcher. Network work runs off the UI thread.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Valbetra.Launcher;

/// <summary>
/// The form has two modes fixed by firstRun in the constructor: the setup page, which only
/// installs, or the tabbed launcher; members that touch account are only reached in the tabbed
/// mode.
/// </summary>
public sealed class MainForm : Form
{
    private readonly Config cfg;
    private readonly bool firstRun;
    /// <summary>
    /// Stays null on the setup page, because the constructor returns before creating it; the
    /// account! uses rely on their handlers being wired only after that point.
    /// </summary>
    private readonly Account? account;

    // The setup page.
    internal readonly TextBox InstallDir = new() { Width = 440, Text = Paths.DefaultInstallDir };
    internal readonly CheckBox Desktop = new() { Text = "Desktop shortcut", Checked = true, AutoSize = true };
    internal readonly CheckBox StartMenu = new() { Text = "Start menu shortcut", Checked = true, AutoSize = true };
    internal readonly Button Install = new() { Text = "Install", AutoSize = true };

    // The installed launcher.
    internal readonly Label Status = new() { AutoSize = true, Text = "Ready." };
    /// <summary>
    /// Maximum 100 matches Progress, which scales the 0..1 fraction to a whole percent.
    /// </summary>
    internal readonly ProgressBar Bar = new() { Width = 440, Maximum = 100 };
    internal readonly Button Play = new() { Text = "Play", AutoSize = true };
    internal readonly Button Repair = new() { Text = "Repair", AutoSize = true };
    internal readonly Label LauncherUpdate = new() { AutoSize = true };
    internal readonly Panel OldClientOffer = new() { AutoSize = true, Visible = false };
    internal readonly Label OldClientText = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) };
    internal readonly Button ImportOld = new() { Text = "Import", AutoSize = true };
    internal readonly Button SkipOld = new() { Text = "No, thanks", AutoSize = true };
    internal readonly TextBox UserName = new() { Width = 240 };
    internal readonly TextBox Password = new() { Width = 240, UseSystemPasswordChar = true };
    internal readonly CheckBox Stay = new() { Text = "Stay signed in", AutoSize = true };
    internal readonly Button SignIn = new() { Text = "Sign in", AutoSize = true };
    internal readonly Button SignOut = new() { Text = "Sign out", AutoSize = true };
    internal readonly Label AccountText = new() { AutoSize = true };
    internal readonly TextBox Settings = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 560, Height = 300 };
    internal readonly Button SaveSettings = new() { Text = "Save settings", AutoSize = true };
    /// <summary>
    /// One drop-down per binding name, each offering every entry of PadConf.Buttons; the key is the
    /// binding, which lets LoadPad and SavePad pair each box with its pad.conf entry, and
    /// ToDictionary throws if a binding name repeats.
    /// </summary>
    internal readonly Dictionary<string, ComboBox> Pad = PadConf.Bindings.ToDictionary(b => b, _ =>
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        c.Items.AddRange(PadConf.Buttons);
        return c;
    });
    internal readonly Button SavePad = new() { Text = "Save controller mapping", AutoSize = true };
    internal readonly TextBox LogView = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Width = 560, Height = 320 };
    internal readonly Button RefreshLog = new() { Text = "Refresh", AutoSize = true };

    /// <summary>
    /// Set in OnShown just before the offer panel is shown, so the Import click, which needs the
    /// panel visible, finds it filled.
    /// </summary>
    private string? oldClient;

    public MainForm(Config cfg, bool firstRun)
    {
        this.cfg = cfg;
        this.firstRun = firstRun;
        Text = "RS Classic Continuum";
        ClientSize = new System.Drawing.Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        if (firstRun)
        {
            Controls.Add(Flow(FlowDirection.TopDown, new Label { Text = "Install RS Classic Continuum into:", AutoSize = true },
                InstallDir, Desktop, StartMenu, Install, Status));
            Install.Click += (_, _) => DoInstall();
            // Leaves account null and the launcher tabs unbuilt; OnShown checks firstRun for the
            // same reason.
            return;
        }

        account = new Account(cfg);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("Play", Flow(FlowDirection.LeftToRight, Play, Repair), Status, Bar, LauncherUpdate, OldClientOffer));
        tabs.TabPages.Add(Page("Account", new Label { Text = "Name", AutoSize = true }, UserName, new Label { Text = "Password", AutoSize = true },
            Password, Stay, Flow(FlowDirection.LeftToRight, SignIn, SignOut), AccountText));
        tabs.TabPages.Add(Page("Client settings", new Label { Text = "One setting a line, as key=value:", AutoSize = true }, Settings, SaveSettings));
        tabs.TabPages.Add(Page("Controller", PadConf.Bindings.Select(b => (Control)Flow(FlowDirection.LeftToRight,
            new Label { Text = b, Width = 110 }, Pad[b])).Append(SavePad).ToArray()));
        tabs.TabPages.Add(Page("Log", RefreshLog, LogView));
        Controls.Add(tabs);
        // The offer's controls go into the panel now, but the panel stays hidden until OnShown
        // finds an old client.
        OldClientOffer.Controls.Add(Flow(FlowDirection.TopDown, OldClientText, Flow(FlowDirection.LeftToRight, ImportOld, SkipOld)));

        Play.Click += async (_, _) => await UpdateAndPlay(repair: false);
        Repair.Click += async (_, _) => await UpdateAndPlay(repair: true);
        SignIn.Click += async (_, _) => await DoSignIn();
        // Signing out clears the session, so the ShowAccount that follows shows "Signed out."
        // without calling the service.
        SignOut.Click += async (_, _) => { await Task.Run(account.SignOut); await ShowAccount(); };
        SaveSettings.Click += (_, _) => DoSaveSettings();
        SavePad.Click += (_, _) =>
        {
            // A box with nothing selected is saved as an empty string for its binding.
            PadConf.Merge(PadFile, Pad.ToDictionary(kv => kv.Key, kv => (string?)kv.Value.SelectedItem ?? ""));
            Status.Text = "Controller mapping saved.";
        };
        RefreshLog.Click += (_, _) => ShowLog();
        ImportOld.Click += (_, _) =>
        {
            OldClient.ImportPad(oldClient!);
            LoadPad();
            AnswerOldClient("Imported the controller settings from " + oldClient + ".");
        };
        SkipOld.Click += (_, _) => AnswerOldClient("The old client's settings were left alone.");
        // Fills the settings box, the controller boxes and the log view once, at construction.
        LoadSettings();
        LoadPad();
        ShowLog();
    }

    private static string PadFile => Path.Combine(Paths.Game, "pad.conf");

    /// <summary>Restores a minimized window and brings it forward; a second start asks for this.</summary>
    public void RestoreAndActivate()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// The steps run in order: the account text first, then the old-client offer, but only while
    /// the question is unanswered, then the launcher update check; each network step runs through
    /// Task.Run, and each await comes back on the UI thread, so the controls can be set directly.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (firstRun) return;
        await ShowAccount();
        if (!cfg.OldClientAnswered && await Task.Run(OldClient.Find) is { } dir)
        {
            oldClient = dir;
            OldClientText.Text = $"An older client is in {dir}. Import its controller settings?";
            OldClientOffer.Visible = true;
        }
        // The label is filled only when the check gives back a staged version; a null leaves it
        // empty.
        if (await Task.Run(() => SelfUpdater.CheckAndStage(cfg)) is { } v)
            LauncherUpdate.Text = $"Launcher {v} is downloaded; it takes over at the next start.";
    }

    /// <summary>
    /// On success, starts the installed .exe with --wait-pid and this process's id, then closes
    /// this window. On any exception, the error is logged and shown, and the window stays open so
    /// the install can be tried again.
    /// </summary>
    private void DoInstall()
    {
        try
        {
            var exe = Installer.Install(InstallDir.Text, Desktop.Checked, StartMenu.Checked, cfg);
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            psi.ArgumentList.Add("--wait-pid");
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            Process.Start(psi);
            Close();
        }
        catch (Exception ex)
        {
            Log.Write("install failed: " + ex.Message);
            Status.Text = "Install failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Both buttons stay disabled from the start until either the finally block runs with no game
    /// started, or the game's end callback runs. A repair, or an update that leaves no game
    /// installed, returns after the update. If signed in and the token is refused without
    /// confirmEmail, the game still starts, signed out. A refusal with confirmEmail true shows the
    /// reason and returns, and the finally block re-enables the buttons.
    /// </summary>
    private async Task UpdateAndPlay(bool repair)
    {
        Play.Enabled = Repair.Enabled = false;
        var running = false;
        try
        {
            // The update runs off the UI thread; its progress reaches the window through Progress,
            // which marshals each report back with BeginInvoke.
            var r = await Task.Run(() => new GameUpdater(cfg, Progress).Run(repair));
            // Runs after a repair too, so the settings box shows what the update left on disk.
            LoadSettings();
            if (repair || !GameUpdater.GameInstalled()) return;
            string? name = null, token = null;
            if (account!.SignedIn)
            {
                var reply = await Task.Run(account.PlayToken);
                if (reply.Ok)
                {
                    name = (string)reply.Body!["name"]!;
                    token = (string)reply.Body!["token"]!;
                }
                else if ((bool?)reply.Body?["confirmEmail"] == true)
                {
                    Status.Text = "Confirm your e-mail address first: " + reply.Error;
                    return;
                }
            }
            // The callback is raised from the process's exit handling, off the UI thread, so it
            // marshals the status and button changes through BeginInvoke.
            GameRunner.Start(cfg, name, token, crashed => BeginInvoke(new Action(() =>
            {
                Status.Text = crashed ? "The game stopped with an error; the log has the details." : "The game has ended.";
                Play.Enabled = Repair.Enabled = true;
            })));
            // From here the end callback owns re-enabling the buttons, so the finally block must
            // not re-enable them while the game runs.
            running = true;
            Status.Text = r.Message + " The game is running" + (token != null ? ", signed in as " + name + "." : ", signed out.");
        }
        catch (Exception ex)
        {
            Log.Write("play failed: " + ex.Message);
            Status.Text = "Something went wrong: " + ex.Message;
        }
        finally
        {
            if (!running) Play.Enabled = Repair.Enabled = true;
        }
    }

    /// <summary>
    /// The fraction is clamped to 0..1, then rounded to a percent: 0.456 gives 46, -0.2 gives 0 and
    /// 1.3 gives 100, so the bar's range is never exceeded.
    /// </summary>
    private void Progress(string text, double fraction) => BeginInvoke(new Action(() =>
    {
        Status.Text = text;
        Bar.Value = (int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 100);
    }));

    private async Task DoSignIn()
    {
        var r = await Task.Run(() => account!.SignIn(UserName.Text, Password.Text, Stay.Checked));
        // The password box is emptied whether the sign-in was accepted or refused.
        Password.Text = "";
        if (r.Ok) await ShowAccount();
        else AccountText.Text = "Sign-in refused: " + r.Error;
    }

    /// <summary>
    /// A summary whose body is a JSON object shows "Signed in." followed by one line per top-level
    /// property, as "key: value". A failed call or a body that is not an object shows the service's
    /// error instead.
    /// </summary>
    private async Task ShowAccount()
    {
        if (!account!.SignedIn)
        {
            AccountText.Text = "Signed out.";
            return;
        }
        var r = await Task.Run(account.Summary);
        AccountText.Text = r.Ok && r.Body is JsonObject o
            ? "Signed in." + string.Concat(o.Select(kv => Environment.NewLine + kv.Key + ": " + kv.Value))
            : "The account could not be read: " + r.Error;
    }

    /// <summary>
    /// Shows one key=value line per stored setting, the same form DoSaveSettings parses back.
    /// </summary>
    private void LoadSettings() =>
        Settings.Text = string.Join(Environment.NewLine, ClientSettings.Read().Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>
    /// Each line is split at its first '=' and both sides are trimmed, so " fps = 60=x" saves key
    /// "fps" with value "60=x". Lines with no '=' or with '=' first are dropped, and a repeated key
    /// keeps its last value.
    /// </summary>
    private void DoSaveSettings()
    {
        var values = new Dictionary<string, string>();
        foreach (var line in Settings.Lines)
        {
            var eq = line.IndexOf('=');
            if (eq > 0) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        ClientSettings.Set(values);
        Status.Text = "Client settings saved.";
    }

    /// <summary>
    /// A binding missing from the file, or naming a button not in PadConf.Buttons (IndexOf gives
    /// -1, raised to 0 by Math.Max), selects the first button.
    /// </summary>
    private void LoadPad()
    {
        var pad = PadConf.Read(PadFile);
        foreach (var kv in Pad)
            kv.Value.SelectedIndex = pad.TryGetValue(kv.Key, out var button) ? Math.Max(0, Array.IndexOf(PadConf.Buttons, button)) : 0;
    }

    /// <summary>
    /// Bare line feeds become the platform newline, so that the multiline box shows each log line
    /// on its own row.
    /// </summary>
    private void ShowLog() => LogView.Text = Log.Tail().Replace("\n", Environment.NewLine);

    /// <summary>
    /// The answer is saved to launcher.json, and OnShown checks it, so the offer is made once
    /// whether it was accepted or declined.
    /// </summary>
    private void AnswerOldClient(string outcome)
    {
        cfg.OldClientAnswered = true;
        cfg.Save(Paths.Root);
        OldClientOffer.Visible = false;
        Status.Text = outcome;
    }

    private static FlowLayoutPanel Flow(FlowDirection direction, params Control[] controls)
    {
        var f = new FlowLayoutPanel { FlowDirection = direction, WrapContents = false, AutoSize = true };
        f.Controls.AddRange(controls);
        return f;
    }

    /// <summary>
    /// The page's panel fills the tab and scrolls when its controls are taller than the tab, as
    /// with the long controller list.
    /// </summary>
    private static TabPage Page(string title, params Control[] controls)
    {
        var page = new TabPage(title);
        var f = Flow(FlowDirection.TopDown, controls);
        f.Dock = DockStyle.Fill;
        f.AutoScroll = true;
        f.Padding = new Padding(10);
        page.Controls.Add(f);
        return page;
    }
}
