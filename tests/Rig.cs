/*
 * One test's world: a temporary folder with a published game (version 1) served by the update
 * server and account service stand-in on a free loopback port, a launcher copied into Root as an
 * install would put it, and a home folder of its own for the launcher processes that Run starts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Valbetra.Launcher.Tests;

public sealed class Rig : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string Root => Path.Combine(Dir, "root");
    public string Home => Path.Combine(Dir, "home");
    public string Tree => Path.Combine(Dir, "tree");
    public string GameFiles => Path.Combine(Dir, "published");
    public readonly string Base;
    private readonly Server server;

    public Rig()
    {
        Directory.CreateDirectory(Path.Combine(GameFiles, "Cache"));
        Directory.CreateDirectory(Path.Combine(Dir, "runtime", "bin"));
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(GameFiles, GameUpdater.Jar), "client jar");
        File.WriteAllText(Path.Combine(GameFiles, "Cache", "a.dat"), "data v1");
        File.Copy(Path.Combine(Bin, "javaw.exe"), Path.Combine(Dir, "runtime", "bin", "javaw.exe"));
        File.Copy(Path.Combine(Bin, Paths.ExeName), Path.Combine(Root, Paths.ExeName));
        File.WriteAllText(Path.Combine(Dir, "users.json"), """
            [{ "name": "ann", "password": "pw1", "email": "ann@example.org", "confirmed": true },
             { "name": "bob", "password": "pw2", "email": "bob@example.org", "confirmed": false }]
            """);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new Server(Tree, port, Path.Combine(Dir, "users.json"));
        Base = server.Base;
        Publish(1);
    }

    public void Publish(int version, string? launcherVersion = null) =>
        Publisher.Publish(GameFiles, Path.Combine(Dir, "runtime"), Tree, Config.DefaultChannel, version, "play.example.org:43594",
            Base + "site/", Base + "api/", Path.Combine(Bin, Paths.ExeName), launcherVersion ?? "0.1");

    /// <summary>Runs the installed launcher as a user would, pointed at this rig; gives its exit code and output.</summary>
    public (int Code, string Out) Run(params string[] args) => RunExe(Path.Combine(Root, Paths.ExeName), null, args);

    public (int Code, string Out) RunExe(string exe, string? clientSeconds, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(Home, "local");
        psi.EnvironmentVariables["JAVAW_STANDIN_SECONDS"] = clientSeconds ?? "";
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), "the launcher did not end");
        return (p.ExitCode, output.Result);
    }

    /// <summary>Runs a headless command on Root with this rig's update base.</summary>
    public (int Code, string Out) Cmd(params string[] args) =>
        Run(new[] { "--headless" }.Concat(args).Concat(new[] { "--root", Root, "--update-base", Base }).ToArray());

    public string Game(string path) => Path.Combine(Root, "game", path);

    /// <summary>Makes dir an old client's folder: its pad.conf, and an update.conf naming the channel.</summary>
    public static string OldClientIn(string dir, string pad, string channel = "aws")
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "pad.conf"), pad);
        File.WriteAllText(Path.Combine(dir, "update.conf"), "# old\nchannel = " + channel + "\n");
        return dir;
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
