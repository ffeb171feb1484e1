using System.Net.Http;
using System.Text.Json.Nodes;

namespace Valbetra.Launcher;

/// <summary>
/// The launcher's own update.
/// The launcher is a single exe, so a running one cannot overwrite itself:
/// it downloads the new one beside itself, SHA-256 and size checked, and
/// THIS run is exactly how the swap happens. Because of that, the new
/// launcher staged by this run is only taken over at the next start.
/// The served version has no certificate until the signing-key decision,
/// so the hash is what closes the whole chain (launcher -> latest.json ->
/// manifest -> per-file file hashes).
/// </summary>
public static class SelfUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    public static Version Current => System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version ?? new Version(0, 0);

    public static string Staged => Paths.Exe + ".new";

    /// <summary>
    /// Null if nothing was staged, else the code to use. When this run was
    /// the one that swapped a staged launcher in (i.e. it was launched from
    /// the outside), <paramref name="wait"/> makes it stay and pass the new
    /// launcher's own exit code along, so "the launcher ended" keeps meaning
    /// what it means: it did not just hand off and disappear. The old one
    /// cannot tell that this happened, so it always waits for the copy it
    /// started; the wait happens once, because after the rename there is
    /// nothing staged.
    /// </summary>
    public static int? ApplyStaged(string[] args, bool wait)
    {
        var me = Environment.ProcessPath;
        if (me == null) return null;
        var old = me + ".old";
        try { if (File.Exists(old)) File.Delete(old); } catch { }
        var take = me + ".new";
        if (!File.Exists(take)) return null;
        try
        {
            File.Move(me, old, overwrite: true);
            File.Move(take, me);
        }
        catch (Exception ex)
        {
            Log.Write("could not swap in the staged launcher: " + ex.Message);
            if (!File.Exists(me) && File.Exists(old)) File.Move(old, me);
            return null;
        }
        Log.Write("launcher updated in place; restarting");
        var psi = new System.Diagnostics.ProcessStartInfo(me) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = System.Diagnostics.Process.Start(psi)!;
        if (!wait) return 0; // a start in progress: do not make it wait on itself
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Checks for a newer launcher and stages it. Returns the staged
    /// version, or null when there is nothing newer or it could not be
    /// fetched. Failing offline must not wedge starts.
    /// </summary>
    public static async Task<Version?> CheckAndStage(Config config)
    {
        var dir = Endpoints.UpdateBase(config) + "launcher/";
        JsonNode info;
        try
        {
            info = JsonNode.Parse(await Http.GetStringAsync(dir + "latest.json"))!;
        }
        catch (Exception ex)
        {
            Log.Write("launcher update check: " + ex.Message);
            return null;
        }
        var offered = Version.TryParse((string?)info?["version"] ?? "", out var v) ? v : null;
        if (offered == null || offered <= Current) return null;

        var path = (string?)info["path"] ?? Paths.ExeName;
        var size = info["size"]?.GetValue<long>() ?? -1;
        var sha = ((string?)info["sha256"] ?? "").ToLowerInvariant();

        var part = Staged + ".part";
        try
        {
            using (var src = await Http.GetStreamAsync(dir + path))
            using (var dst = File.Create(part))
                await src.CopyToAsync(dst);
            if (new FileInfo(part).Length != size || GameUpdater.Sha(part) != sha)
                throw new IOException("size or SHA-256 does not match launcher/latest.json");
            File.Move(part, Staged, overwrite: true);
            Log.Write($"launcher {offered} staged; it takes over at the next start");
            return offered;
        }
        catch (Exception ex)
        {
            try { File.Delete(part); } catch { }
            Log.Write("launcher update abandoned: " + ex.Message);
            return null;
        }
    }
}
