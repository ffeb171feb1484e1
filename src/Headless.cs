/*
 * Runs one launcher command without a window, chosen by the Headless argument, and reports each
 * step as a "LAUNCHER ..." console line. "version" and "install" are handled before any root is
 * needed. Every other command needs a root: it loads the config there, applies the command-line
 * arguments, saves the config, refreshes endpoints and builds an Account before dispatching. Exit
 * codes are 0 for success, 1 for a refusal or failure, and 2 for a missing root or an unknown
 * command.
 */
using System.Text.Json.Nodes;

namespace Valbetra.Launcher;

/// <summary>
/// No window at all, for the acceptance tests: each
/// command talks to the same core as the buttons, so what a tester checks
/// here is what a player gets there. Prints one line per step.
/// </summary>
public static class Headless
{
    public static async Task<int> Run(Args a, string? root)
    {
        if (a.Headless == "version")
        {
            Console.WriteLine("LAUNCHER version " + SelfUpdater.Current);
            return 0;
        }
        if (a.Headless == "install")
        {
            // Install works on --dir, or the default install directory when none is given, and
            // loads settings from there so the command-line arguments layer over any existing
            // config; the call creates no desktop or start-menu shortcuts.
            Paths.Use(a.Dir ?? Paths.DefaultInstallDir);
            var settings = Config.Load(Paths.Root);
            a.ApplyTo(settings);
            var target = Installer.Install(Paths.Root, desktop: false, startMenu: false, from: settings);
            Console.WriteLine("LAUNCHER installed " + target);
            return 0;
        }

        // Every command below needs an existing launcher root, so without one the run stops with
        // code 2 before touching any config.
        if (root == null)
        {
            Console.WriteLine("LAUNCHER error no --root and not an installed launcher");
            return 2;
        }
        Paths.Use(root);
        var config = Config.Load(root);
        a.ApplyTo(config);
        // Saving right after ApplyTo writes the command-line overrides into the root's config, so
        // they also hold for later runs.
        config.Save(root);
        await Endpoints.Refresh(config); // resolve before anything else
        var account = new Account(config);

        switch (a.Headless)
        {
            case "repair":
            case "update":
            {
                // Repair passes true and update passes false; only a Failed outcome gives exit
                // code 1, so any other outcome returns 0.
                var r = await new GameUpdater(config, null).Run(a.Headless == "repair");
                Console.WriteLine($"LAUNCHER update {r.Outcome} {r.Version} {r.Message}");
                return r.Outcome == GameUpdater.Outcome.Failed ? 1 : 0;
            }
            case "self-update":
            {
                var offered = await SelfUpdater.CheckAndStage(config);
                // CheckAndStage returns null both when nothing newer is offered and when the fetch
                // or hash check fails, so both cases print "none" and exit 0.
                Console.WriteLine("LAUNCHER self-update " + (offered != null ? "staged " + offered : "none"));
                return 0;
            }
            case "signin":
            {
                var r = await account.SignIn(a.Name, a.Password, a.Stay);
                Console.WriteLine("LAUNCHER signin "
                    + (r.Ok ? "ok" : $"refused {r.Status} {r.Error}"));
                return r.Ok ? 0 : 1;
            }
            case "account":
            {
                // Summary is only asked for once a session exists, so a signed-out account reports
                // and exits 1 without a request.
                if (!account.SignedIn)
                {
                    Console.WriteLine("LAUNCHER account signed-out");
                    return 1;
                }
                var r = await account.Summary();
                Console.WriteLine("LAUNCHER account "
                    + (r.Ok ? r.Body!.ToJsonString() : $"refused {r.Status}"));
                return r.Ok ? 0 : 1;
            }
            case "signout":
                await account.SignOut();
                Console.WriteLine("LAUNCHER signout ok");
                return 0;
            case "endpoints":
            {
                var site = Endpoints.Resolve(config.Site, "site");
                var api = Endpoints.Resolve(config.Api, "api");
                Console.WriteLine($"LAUNCHER endpoints site {site.Url} {site.How}");
                Console.WriteLine($"LAUNCHER endpoints api {(api.Url != "" ? api.Url : "none")} {api.How}");
                Console.WriteLine($"LAUNCHER endpoints updates {Endpoints.UpdateBase(config)}");
                return 0;
            }
            case "play":
            {
                // Play always runs a normal update first, but the outcome is only printed; whether
                // the game is installed afterwards decides whether it can start.
                var u = await new GameUpdater(config, null).Run(false);
                Console.WriteLine($"LAUNCHER update {u.Outcome} {u.Version}");
                if (!GameUpdater.GameInstalled())
                {
                    Console.WriteLine("LAUNCHER play error the game is not installed");
                    return 1;
                }
                // Name and token stay null when signed out or when the token is refused, so the
                // game then starts signed-out.
                string? name = null, token = null;
                if (account.SignedIn)
                {
                    var reply = await account.PlayToken();
                    if (reply.Ok)
                    {
                        name = (string)reply.Body!["name"]!;
                        token = (string)reply.Body!["token"]!;
                    }
                    Console.WriteLine("LAUNCHER play-token " + (reply.Ok ? "ok" : $"refused {reply.Status}"));
                    // A refusal whose body sets confirmEmail ends play before launching and still
                    // returns 0; other refusals fall through to a signed-out start.
                    if (!reply.Ok && (bool?)reply.Body?["confirmEmail"] == true)
                    {
                        Console.WriteLine("LAUNCHER play confirm-email " + reply.Error);
                        return 0;
                    }
                }
                // The exit callback completes this task with the crashed flag; TrySetResult keeps
                // a second call from throwing.
                var done = new TaskCompletionSource<bool>();
                var proc = GameRunner.Start(config, name, token, (crashed) => done.TrySetResult(crashed));
                Console.WriteLine($"LAUNCHER play started {proc.Id}"
                    + (token != null ? " signed-in" : " signed-out"));
                // A negative WaitSeconds waits until the game exits. Otherwise WaitSeconds 30
                // waits at most 30000 ms, and "ended" is printed even if the game is still
                // running.
                if (a.WaitSeconds < 0)
                    await done.Task;
                else
                    await Task.WhenAny(done.Task, Task.Delay(a.WaitSeconds * 1000));
                Console.WriteLine("LAUNCHER play ended");
                return 0;
            }
            case "uninstall":
            {
                // Uninstall is refused when the root is not an install or the game is still
                // running there.
                if (!Uninstaller.IsInstall(root) || Uninstaller.GameRunning(root))
                {
                    Console.WriteLine("LAUNCHER uninstall refused");
                    return 1;
                }
                // Remove returns what it could not delete now, and Finish takes that list so it
                // can be cleared after this process exits.
                var left = Uninstaller.Remove(root);
                Uninstaller.Finish(root, left);
                Console.WriteLine($"LAUNCHER uninstall removed, {left.Count} left for after exit");
                return 0;
            }
            case "old-client":
                Console.WriteLine("LAUNCHER old-client " + (OldClient.Find() ?? "none"));
                return 0;
            case "import-old":
            {
                var dir = OldClient.Find();
                if (dir == null)
                {
                    Console.WriteLine("LAUNCHER import-old none");
                    return 1;
                }
                OldClient.ImportPad(dir);
                // Importing also marks the old-client question as answered and saves it, so the
                // setting persists.
                config.OldClientAnswered = true;
                config.Save(root);
                Console.WriteLine("LAUNCHER import-old copied " + dir);
                return 0;
            }
        }
        Console.WriteLine("LAUNCHER error unknown command " + a.Headless);
        return 2;
    }
}
