/*
 * The rules the jobs rest on, run in this process through the launcher's own classes.
 */
namespace Valbetra.Launcher.Tests;

/// <summary>
/// These tests call the launcher's classes inside the test process. Paths.Use points them at Root,
/// and Config.Console.Out and Paths are process-wide, which is why Rig's assembly attribute turns
/// off parallel test runs.
/// </summary>
public sealed class Rules : IDisposable
{
    private readonly Rig rig = new();
    private readonly Config config;

    public Rules()
    {
        Paths.Use(rig.Root);
        config = new Config { UpdateBase = rig.Base };
    }

    public void Dispose() => rig.Dispose();

    /// <summary>
    /// Each call builds a new GameUpdater from the shared config, and repair is passed to Run.
    /// </summary>
    private Task<GameUpdater.Result> Update(bool repair = false) => new GameUpdater(config, null).Run(repair);

    [Fact]
    public async Task ADownloadWhoseHashDiffersIsRefusedAndNothingChanges()
    {
        await Update();
        // Version 2 is published with new content for a.dat. The served file is then replaced with
        // "data XX", which is 7 bytes like "data v2".
        File.WriteAllText(Path.Combine(rig.GameFiles, "Cache", "a.dat"), "data v2");
        rig.Publish(2);
        // Same size, other bytes: only the SHA-256 tells.
        File.WriteAllText(Path.Combine(rig.Tree, Config.DefaultChannel, "2", "files", "Cache", "a.dat"), "data XX");
        var r = await Update();
        // The download must fail at version 1. The installed file, the recorded version and the
        // absence of a staging folder show that nothing was half applied.
        Assert.Equal((GameUpdater.Outcome.Failed, 1), (r.Outcome, r.Version));
        Assert.Equal("data v1", File.ReadAllText(rig.Game("Cache/a.dat")));
        Assert.Equal(1, GameUpdater.InstalledVersion());
        Assert.False(Directory.Exists(Paths.Staging));
    }

    [Fact]
    public async Task AnOlderPointerIsRefusedUnlessRepairing()
    {
        rig.Publish(2);
        await Update();
        // Publishing 1 after 2 moves the channel's pointer back. A normal update keeps 2 and
        // reports UpToDate, but repair follows the pointer down to 1.
        rig.Publish(1);
        Assert.Equal((GameUpdater.Outcome.UpToDate, 2), ((await Update()).Outcome, GameUpdater.InstalledVersion()));
        await Update(repair: true);
        Assert.Equal(1, GameUpdater.InstalledVersion());
    }

    [Fact]
    public async Task TheDeleteListRemovesOnlyFilesInsideTheGameFolder()
    {
        await Update();
        rig.Publish(2);
        var manifest = Path.Combine(rig.Tree, Config.DefaultChannel, "2", "manifest.json");
        var m = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifest))!;
        // One entry lies inside the game folder. "../keep.txt" resolves to Root/keep.txt, outside
        // it, and only the first may be deleted.
        m["delete"] = new System.Text.Json.Nodes.JsonArray("old.dat", "../keep.txt");
        File.WriteAllText(manifest, m.ToJsonString());
        File.WriteAllText(rig.Game("old.dat"), "old");
        File.WriteAllText(Path.Combine(rig.Root, "keep.txt"), "keep");
        await Update();
        Assert.False(File.Exists(rig.Game("old.dat")));
        Assert.True(File.Exists(Path.Combine(rig.Root, "keep.txt")));
    }

    [Fact]
    public async Task AccountRefusesWithoutAnApiAndKeepsOnlyAStaySession()
    {
        // With no Api configured, sign-in must fail with status 0 and write no account file, even
        // when asked to stay.
        var none = await new Account(new Config()).SignIn("ann", "pw1", true);
        Assert.Equal((false, 0), (none.Ok, none.Status));
        Assert.False(File.Exists(Paths.AccountFile));

        var withApi = new Config { Api = rig.Base + "api/" };
        Assert.True((await new Account(withApi).SignIn("ann", "pw1", false)).Ok);
        // A new Account sees the session without any file, so a session made without stay lives
        // only in this process. SignOut must end it for later instances too.
        Assert.True(new Account(withApi).SignedIn);
        Assert.False(File.Exists(Paths.AccountFile));
        await new Account(withApi).SignOut();
        Assert.False(new Account(withApi).SignedIn);
    }

    [Fact]
    public async Task UninstallIsRefusedWhileTheGameRuns()
    {
        // An update base that answers nothing keeps the endpoints this process learned as they are.
        new Config { UpdateBase = "http://localhost:1/" }.Save(rig.Root);
        await Update();
        var output = new StringWriter();
        var console = Console.Out;
        // Headless.Run reports on Console.Out, so Console.Out is swapped for a StringWriter here
        // and restored in finally, even when an assert throws.
        Console.SetOut(output);
        try
        {
            // Holding the jar open with read sharing, as the running client does, must make
            // uninstall return 1 and keep the jar.
            using (new FileStream(rig.Game(GameUpdater.Jar), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(1, await Headless.Run(Args.Parse(new[] { "--headless", "uninstall" }), rig.Root));
        }
        finally { Console.SetOut(console); }
        Assert.Contains("LAUNCHER uninstall refused", output.ToString());
        Assert.True(File.Exists(rig.Game(GameUpdater.Jar)));
    }

    [Fact]
    public void OnlyAnAwsChannelFolderIsAnOldClient()
    {
        // An update.conf with channel "AWS" must not count as an old client, but the default "aws"
        // must, so the channel comparison is case-sensitive.
        Assert.False(OldClient.IsOldClient(Rig.OldClientIn(Path.Combine(rig.Dir, "old"), "act = B\n", "AWS")));
        Assert.True(OldClient.IsOldClient(Rig.OldClientIn(Path.Combine(rig.Dir, "old"), "act = B\n")));
    }

    [Fact]
    public void PadMergeRewritesEveryMatchKeepsCommentsAndAppendsTheRest()
    {
        var pad = Path.Combine(rig.Dir, "pad.conf");
        File.WriteAllLines(pad, new[] { "# mine", "act=A", "act = B", "tick.ms = 16" });
        PadConf.Merge(pad, new Dictionary<string, string> { ["act"] = "X", ["panel"] = "Y" });
        // "act=A" without spaces and "act = B" both become "act = X". The comment and the
        // unmatched tick.ms stay, and the new key panel is appended at the end.
        Assert.Equal(new[] { "# mine", "act = X", "act = X", "tick.ms = 16", "panel = Y" }, File.ReadAllLines(pad));
    }
}
