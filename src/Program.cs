/*
 * Entry point that routes the process by its options: a staged self-update first, then uninstall,
 * then headless mode, and otherwise the windowed launcher. Without an install folder it either
 * starts an install recorded in the registry or runs setup from a temporary folder. With one, a
 * named mutex keeps a single instance, and later launches signal the running one through a named
 * event so that it brings its window forward. Args collects the options, and ApplyTo copies the
 * endpoint ones onto the loaded configuration.
 */
namespace Valbetra.Launcher;

public static class Program
{
    public const string MutexName = @"Local\VALBETRA-Launcher";
    public const string ShowEventName = @"Local\VALBETRA-Launcher-show";

    [System.STAThread]
    public static int Main(string[] argv)
    {
        // The crash is appended to a file in the temp folder before Log is called, so a record is
        // written even when the log folder has not been set up.
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var msg = System.DateTime.Now + " " + e.ExceptionObject + System.Environment.NewLine;
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VALBETRA-Launcher-crash.txt"), msg); }
            catch { }
            Log.Write("crashed: " + e.ExceptionObject);
        };

        var a = Args.Parse(argv);

        // A staged update that returns an exit code ends the run here, before any folder is
        // chosen; null means nothing was applied.
        if (SelfUpdater.ApplyStaged(argv, a.Headless is not null) is { } applied)
            return applied;

        // --root takes precedence over detection through launcher.json beside the executable.
        var installed = a.Root ?? Paths.InstalledHere();

        if (a.Uninstall)
        {
            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
            System.Windows.Forms.Application.EnableVisualStyles();
            // Uninstall falls back to the folder recorded in the registry when no install is
            // detected.
            return Uninstaller.Interactive(installed ?? Paths.RecordedInstall());
        }

        if (a.Headless is not null)
        {
            Log.Echo = true;
            // Exit rather than return: under Mono a [STAThread] Main that awaited can linger on its
            // way out for half a minute or more, waiting on idle pool threads.
            System.Environment.Exit(Headless.Run(a, installed).GetAwaiter().GetResult());
        }

        var firstRun = installed is null;
        if (firstRun)
        {
            // On first run, an install recorded in the registry is started instead and this copy
            // exits with 0.
            var existing = Paths.RecordedInstall();
            if (existing is not null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(existing, Paths.ExeName)) { UseShellExecute = false });
                return 0;
            }
            // Otherwise Root points at VALBETRA-Setup under the temp folder for this run.
            Paths.Use(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VALBETRA-Setup"));
        }
        else
        {
            Paths.Use(installed!);
        }

        if (a.WaitPid > 0)
        {
            // --wait-pid makes this copy wait up to 15 seconds for that process to exit; an
            // unknown pid throws, and the error is ignored.
            try { System.Diagnostics.Process.GetProcessById(a.WaitPid).WaitForExit(15_000); }
            catch { }
        }

        var owns = true;
        // First run takes no mutex, so owns stays true and setup always goes ahead; otherwise owns
        // is false when another launcher already holds the name.
        var mutex = firstRun ? null : new System.Threading.Mutex(initiallyOwned: true, MutexName, out owns);
        try
        {
            if (!owns)
            {
                // A second copy sets the show event, which the running launcher's watcher thread
                // waits on, and exits with 0.
                try { using var ev = System.Threading.EventWaitHandle.OpenExisting(ShowEventName); ev.Set(); }
                catch (System.Exception ex) { Log.Write("could not reach the running launcher: " + ex.Message); }
                return 0;
            }

            // AutoReset releases one WaitOne per Set, so each signal brings the window forward
            // once.
            using var showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);

            var cfg = Config.Load(Paths.Root);
            // Command-line endpoints override the loaded config; saving it, registering the
            // uninstall entry and refreshing endpoints happen only for an installed copy, never
            // for the temporary setup folder.
            a.ApplyTo(cfg);
            if (!firstRun)
            {
                cfg.Save(Paths.Root);
                Uninstaller.Register(Paths.Root, false);
                Endpoints.Refresh(cfg).GetAwaiter().GetResult();
            }

            Log.Write($"launcher {SelfUpdater.Current} started{(firstRun ? " (first run)" : " in " + Paths.Root)}");

            System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            var form = new MainForm(cfg, firstRun);
            var watcher = new System.Threading.Thread(() =>
            {
                // The loop runs on a background thread so it ends with the process; if posting to
                // the form throws, for instance after the form is disposed, the loop stops.
                while (showEvent.WaitOne())
                {
                    try { form.BeginInvoke(new System.Action(form.RestoreAndActivate)); }
                    catch { break; }
                }
            })
            { IsBackground = true };
            watcher.Start();

            System.Windows.Forms.Application.Run(form);
            return 0;
        }
        finally
        {
            // Disposing the mutex once Run returns frees the name for the next launch.
            mutex?.Dispose();
        }
    }
}

public sealed class Args
{
    public string? Root;
    public string? Headless;
    public string? Api, Site, UpdateBase, Channel;
    public string? Name, Password;
    public string? Dir;
    public bool Stay;
    public bool Uninstall;
    /// <summary>
    /// -1 stands for no --wait or an unparsable value, as 0 does for WaitPid.
    /// </summary>
    public int WaitSeconds = -1;
    public int WaitPid;

    public static Args Parse(string[] argv)
    {
        var args = new Args();
        for (var i = 0; i < argv.Length; i++)
        {
            // Next consumes the following argument by advancing i and gives an empty string at the
            // end of argv; unknown options are ignored.
            string Next() => i + 1 < argv.Length ? argv[++i] : "";
            switch (argv[i])
            {
                case "--root": args.Root = Next(); break;
                case "--headless": args.Headless = Next(); break;
                case "--api": args.Api = Next(); break;
                case "--site": args.Site = Next(); break;
                case "--update-base": args.UpdateBase = Next(); break;
                case "--channel": args.Channel = Next(); break;
                case "--name": args.Name = Next(); break;
                case "--password": args.Password = Next(); break;
                case "--dir": args.Dir = Next(); break;
                case "--stay": args.Stay = true; break;
                case "--uninstall": args.Uninstall = true; break;
                case "--wait": args.WaitSeconds = int.TryParse(Next(), out var s) ? s : -1; break;
                case "--wait-pid": args.WaitPid = int.TryParse(Next(), out var p) ? p : 0; break;
            }
        }
        return args;
    }

    public void ApplyTo(Config c)
    {
        // Only options given on the command line replace config values; the others keep what was
        // loaded.
        if (Api is not null) c.Api = Api;
        if (Site is not null) c.Site = Site;
        if (UpdateBase is not null) c.UpdateBase = UpdateBase;
        if (Channel is not null) c.Channel = Channel;
    }
}
