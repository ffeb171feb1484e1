/*
 * Each headless job run as a user runs it: the installed launcher's .exe as its own process,
 * against the update server and account service stand-in.
 */
namespace Valbetra.Launcher.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own Rig: a fresh temporary
/// folder, a fresh server and game version 1 published. Dispose stops that server and deletes the
/// folder.
/// </summary>
public sealed class HeadlessJobs : IDisposable
{
    private readonly Rig rig = new();

    public void Dispose() => rig.Dispose();

    [Fact]
    public void Version() =>
        Assert.Contains("LAUNCHER version " + typeof(Program).Assembly.GetName().Version, rig.Cmd("version").Out);

    [Fact]
    public void InstallCopiesSavesAndRecords()
    {
        var dir = Path.Combine(rig.Dir, "installed");
        // Installs into a folder outside Root with a channel that is not the default. The channel
        // must then be saved in that folder's own config, not in Root's.
        var r = rig.Run("--headless", "install", "--dir", dir, "--channel", "beta");
        Assert.Equal(0, r.Code);
        Assert.Contains("LAUNCHER installed " + Path.Combine(dir, Paths.ExeName), r.Out);
        Assert.True(File.Exists(Path.Combine(dir, Paths.ExeName)));
        Assert.Equal("beta", Config.Load(dir).Channel);
        // Mono keeps the CurrentUser registry as files under HOME/.mono. RunExe sets HOME to
        // rig.Home for each launcher process, so this file holds what the launcher recorded.
        Assert.Contains(dir, File.ReadAllText(Path.Combine(rig.Home, ".mono/registry/CurrentUser/software/valbetra/values.xml")));
        // The installed copy finds itself without --root.
        Assert.Contains("LAUNCHER endpoints", rig.RunExe(Path.Combine(dir, Paths.ExeName), null, "--headless", "endpoints").Out);
    }

    [Fact]
    public void UpdateInstallsThenIsUpToDate()
    {
        // Rig published version 1 with Cache/a.dat as "data v1", the runtime with bin/javaw.exe,
        // and the server address with port 43594. The first update must bring all three, and
        // ip.txt keeps only the host and a newline.
        var r = rig.Cmd("update");
        Assert.Contains("LAUNCHER update Updated 1", r.Out);
        Assert.Equal("data v1", File.ReadAllText(rig.Game("Cache/a.dat")));
        Assert.True(File.Exists(Path.Combine(rig.Root, "java", "bin", "javaw.exe")));
        Assert.Equal("play.example.org\n", File.ReadAllText(rig.Game("Cache/ip.txt")));
        // A second update against the same published version must count nothing new and report
        // UpToDate 1.
        Assert.Contains("LAUNCHER update UpToDate 1", rig.Cmd("update").Out);
    }

    [Fact]
    public void RepairFetchesADamagedFileAgain()
    {
        rig.Cmd("update");
        // The file keeps its path but gets other content. Repair must find it, fetch it again and
        // report Updated 1 while the version stays 1.
        File.WriteAllText(rig.Game("Cache/a.dat"), "damaged");
        Assert.Contains("LAUNCHER update Updated 1", rig.Cmd("repair").Out);
        Assert.Equal("data v1", File.ReadAllText(rig.Game("Cache/a.dat")));
    }

    [Fact]
    public void SelfUpdateStagesAndTheNextStartSwapsItIn()
    {
        // Republishes version 1 with launcher 9.9.9. Self-update only writes ExeName.new beside
        // Root's exe, and any later start, here "version", must exit 0 and leave no .new file
        // behind.
        rig.Publish(1, "9.9.9");
        Assert.Contains("LAUNCHER self-update staged 9.9.9", rig.Cmd("self-update").Out);
        var staged = Path.Combine(rig.Root, Paths.ExeName + ".new");
        Assert.True(File.Exists(staged));
        var r = rig.Cmd("version");
        Assert.Equal(0, r.Code);
        Assert.Contains("LAUNCHER version", r.Out);
        Assert.False(File.Exists(staged));
    }

    [Fact]
    public void EndpointsTellHowEachWasFoundAndOptionsAreSaved()
    {
        // A --site given on the command line is reported as "configured", while the api comes from
        // what Rig published (Base + "api/"). The given site and the update base must both end up
        // saved in Root's config.
        var r = rig.Cmd("endpoints", "--site", "https://site.example/");
        Assert.Contains("LAUNCHER endpoints site https://site.example/ configured", r.Out);
        Assert.Contains($"LAUNCHER endpoints api {rig.Base}api/ published", r.Out);
        Assert.Contains("LAUNCHER endpoints updates " + rig.Base, r.Out);
        var saved = Config.Load(rig.Root);
        Assert.Equal(("https://site.example/", rig.Base), (saved.Site, saved.UpdateBase));
    }

    [Fact]
    public void OldClientIsFoundAndItsPadImportedKeepingTick()
    {
        Assert.Contains("LAUNCHER old-client none", rig.Cmd("old-client").Out);
        // The old client's pad sets act = B and tick.ms = 30, and the current pad sets act = A and
        // tick.ms = 16. The import must take act from the old pad but keep the current tick.ms.
        var old = Rig.OldClientIn(Path.Combine(rig.Home, "Downloads", "old-client"), "act = B\ntick.ms = 30\n");
        // The game folder does not exist before any update, so it is made here for pad.conf.
        Directory.CreateDirectory(rig.Game(""));
        File.WriteAllText(rig.Game("pad.conf"), "act = A\ntick.ms = 16\n");
        Assert.Contains("LAUNCHER old-client " + old, rig.Cmd("old-client").Out);
        Assert.Contains("LAUNCHER import-old copied " + old, rig.Cmd("import-old").Out);
        Assert.Equal(new[] { "act = B", "tick.ms = 16" }, File.ReadAllLines(rig.Game("pad.conf")));
        Assert.True(Config.Load(rig.Root).OldClientAnswered);
    }

    [Fact]
    public void SignInAccountAndSignOut()
    {
        // A wrong password must give 401. With --stay the session outlives the process, so a later
        // "account" run still sees the name until signout.
        Assert.Contains("LAUNCHER signin refused 401 wrong name or password", rig.Cmd("signin", "--name", "ann", "--password", "nope").Out);
        Assert.Contains("LAUNCHER signin ok", rig.Cmd("signin", "--name", "ann", "--password", "pw1", "--stay").Out);
        Assert.Contains("\"name\":\"ann\"", rig.Cmd("account").Out);
        Assert.Contains("LAUNCHER signout ok", rig.Cmd("signout").Out);
        Assert.Contains("LAUNCHER account signed-out", rig.Cmd("account").Out);
    }

    [Fact]
    public void PlaySignedOutThenSignedIn()
    {
        // Signed out, play still starts the client. The javaw.exe in the runtime prints the name
        // only when it gets more than three arguments and "-" otherwise, so without a token the
        // log reads name=- token=no.
        var r = rig.Cmd("play");
        Assert.Contains("signed-out", r.Out);
        Assert.Contains("LAUNCHER play ended", r.Out);
        rig.Cmd("signin", "--name", "ann", "--password", "pw1", "--stay");
        r = rig.Cmd("play");
        Assert.Contains("LAUNCHER play-token ok", r.Out);
        Assert.Matches("LAUNCHER play started [0-9]+ signed-in", r.Out);
        // Both client runs must land in Root/logs/client.log, so the launcher is expected to keep
        // the client's output across runs.
        var log = File.ReadAllText(Path.Combine(rig.Root, "logs", "client.log"));
        Assert.Contains("name=- token=no server=play.example.org", log);
        Assert.Contains("name=ann token=yes server=play.example.org", log);
    }

    [Fact]
    public void PlayWaitEndsTheWaitEarly()
    {
        var started = DateTime.Now;
        // "30" makes the client sleep 30 seconds through JAVAW_STANDIN_SECONDS. With --wait 1 the
        // launcher must stop waiting well before then, checked as under 25 seconds.
        var r = rig.RunExe(Path.Combine(rig.Root, Paths.ExeName), "30", "--headless", "play", "--wait", "1", "--root", rig.Root, "--update-base", rig.Base);
        Assert.Contains("LAUNCHER play ended", r.Out);
        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(25));
    }

    [Fact]
    public void PlayTokenRefusedForAnUnconfirmedEmail()
    {
        // The second user in users.json has an unconfirmed email. The play token must be refused
        // with 403, the launcher must say to confirm the email, and the game must not start.
        rig.Cmd("signin", "--name", "bob", "--password", "pw2", "--stay");
        var r = rig.Cmd("play");
        Assert.Contains("LAUNCHER play-token refused 403", r.Out);
        Assert.Contains("LAUNCHER play confirm-email", r.Out);
        Assert.DoesNotContain("play started", r.Out);
    }

    [Fact]
    public void UninstallRemovesAnInstall()
    {
        var dir = Path.Combine(rig.Dir, "installed");
        rig.Run("--headless", "install", "--dir", dir);
        // Run from the installed copy without --root, uninstall must remove the folder, its
        // registry value and its uninstall key, and report 0 left.
        var r = rig.RunExe(Path.Combine(dir, Paths.ExeName), null, "--headless", "uninstall", "--update-base", rig.Base);
        Assert.Equal(0, r.Code);
        Assert.Contains("LAUNCHER uninstall removed, 0 left", r.Out);
        Assert.False(Directory.Exists(dir));
        Assert.DoesNotContain(dir, File.ReadAllText(Path.Combine(rig.Home, ".mono/registry/CurrentUser/software/valbetra/values.xml")));
        Assert.False(Directory.Exists(Path.Combine(rig.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/valbetra-launcher")));
    }

    [Fact]
    public void UninstallRefusedOnAFolderThatIsNoInstall()
    {
        // This folder holds a user's file but no install. Uninstall pointed at it must exit 1 and
        // leave the file where it is.
        var other = Path.Combine(rig.Dir, "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "keep.txt"), "mine");
        var r = rig.Run("--headless", "uninstall", "--root", other, "--update-base", rig.Base);
        Assert.Equal(1, r.Code);
        Assert.Contains("LAUNCHER uninstall refused", r.Out);
        Assert.True(File.Exists(Path.Combine(other, "keep.txt")));
    }
}
