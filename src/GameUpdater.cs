/*
 * Brings the local game folder in line with a published manifest for the configured channel. Run
 * reads a small pointer file and decides whether anything is due. It then reads the versioned
 * manifest, hashes local files against it and downloads whatever differs into a staging folder.
 * Only after every download passes its size and SHA-256 check are the files moved into place.
 * Settings, deletions, the server address and finally state.json are written after that, so
 * state.json records a version only once its files are installed.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Valbetra.Launcher;

public sealed class GameUpdater
{
    /// <summary>
    /// One client is shared by every updater and by both the JSON and file downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    public const string Jar = "Open_RSC_Client.jar";
    /// <summary>
    /// Stamp file kept inside the Java folder that holds the hash of the runtime archive it was
    /// unpacked from; RuntimeInstalled reads it back to decide whether Java must be replaced.
    /// </summary>
    private const string RuntimeStamp = "runtime.json";

    private readonly Config config;
    private readonly Action<string, double> progress;

    public GameUpdater(Config config, Action<string, double>? progress)
    {
        this.config = config;
        // A null callback becomes a no-op so progress can be reported unconditionally.
        this.progress = progress ?? ((_, __) => { });
    }

    public enum Outcome { UpToDate, Updated, Offline, Failed, Busy }

    /// <summary>
    /// Version is the manifest version after a run that got through installing, and the already
    /// installed one on every early return.
    /// </summary>
    public sealed class Result
    {
        public Outcome Outcome;
        public int Version;          // what is installed, whatever the outcome
        public string Message;       // one line for the user
    }

    /// <summary>
    /// One manifest file record; Entries lowercases Sha256 so it compares directly with Sha's
    /// output.
    /// </summary>
    private sealed class Entry
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// A missing, unreadable or unparsable state.json counts as version 0.
    /// </summary>
    public static int InstalledVersion() => ReadState()?["client_version"]?.GetValue<int>() ?? 0;

    /// <summary>There is a game here at all - the jar and the runtime it runs on. First run says no.</summary>
    public static bool GameInstalled() => File.Exists(Path.Combine(Paths.Game, Jar))
                                          && File.Exists(Path.Combine(Paths.Java, "bin", "javaw.exe"));

    /// <summary>Bring the game files in line with the channel's manifest and report what happened.</summary>
    public async Task<Result> Run(bool repair)
    {
        int installed = InstalledVersion();
        // Channel folder under the update base, ending in a slash; latest.json and each numbered
        // version folder sit beneath it.
        string chanBase = Endpoints.UpdateBase(config) + config.Channel + "/";
        JsonNode latest;
        // Network errors, a failing HTTP status and bad JSON all count as offline rather than
        // failed, so an installed game can still be started.
        try { progress("Checking for updates...", 0); latest = await GetJson(chanBase + "latest.json"); }
        catch (Exception ex) { Log.Write("offline: " + ex.Message); return Done(Outcome.Offline, installed, GameInstalled() ? "Could not reach the update server - starting the game you have." : "Could not reach the update server, and the game is not installed yet."); }

        int want = latest["client_version"]?.GetValue<int>() ?? 0;
        string wantContent = (string?)latest["content"] ?? "";
        var state = ReadState();
        // All file checks are skipped only when not repairing, the versions match, the pointer's
        // content stamp is non-empty and equals the one saved in state.json, and both the jar and
        // Java are present; an empty stamp always leads to a full verify.
        if (!repair && want == installed && wantContent.Length > 0 && wantContent == (string?)state?["content"] && GameInstalled())
        {
            // Re-stamp the site file even when nothing else changes.
            WriteSite(config);
            Log.Write("up to date at " + installed);
            return Done(Outcome.UpToDate, installed, "Up to date.");
        }
        // An older pointer is ignored unless repairing; with repair set, the older version is
        // verified and installed and state.json is rewritten with it.
        if (want < installed && !repair)
        {
            Log.Write($"refused downgrade {installed} -> {want}");
            return Done(Outcome.UpToDate, installed, "Up to date.");
        }

        JsonNode manifest;
        try { manifest = await GetJson(chanBase + want + "/manifest.json"); }
        catch (Exception ex) { Log.Write("manifest fetch failed: " + ex.Message); return Done(Outcome.Offline, installed, "Could not read the update - starting the game you have."); }
        // The manifest must name the same version and channel the pointer led to; a missing
        // client_version reads as -1 and so never matches.
        if ((manifest["client_version"]?.GetValue<int>() ?? -1) != want || (string?)manifest["channel"] != config.Channel)
        {
            Log.Write("manifest/pointer mismatch");
            return Done(Outcome.Failed, installed, "The published update does not match itself - not updating.");
        }
        string filesBase = (string?)manifest["base"] ?? "";
        // A base that is not an http(s) URL falls back to the version's files folder, e.g. version
        // 42 gives <channel>/42/files/; the trailing slash lets entry paths be appended directly.
        if (!filesBase.StartsWith("http", StringComparison.OrdinalIgnoreCase)) filesBase = chanBase + want + "/files/";
        if (!filesBase.EndsWith("/")) filesBase += "/";

        var files = Entries(manifest["files"]).Where(e => Wanted(e.Path)).ToList();
        var needed = new List<Entry>();
        int n = 0;
        foreach (var e in files)
        {
            // File checking fills the first 5% of the bar: the 20th of 40 files reports 0.05 * 20
            // / 40 = 0.025.
            progress("Checking files...", 0.05 * n++ / Math.Max(1, files.Count));
            string p = Local(Paths.Game, e.Path);
            // Missing, wrong-sized or differently hashed files are queued; size is tested first,
            // so only files of the right length get hashed.
            if (!File.Exists(p) || new FileInfo(p).Length != e.Size || Sha(p) != e.Sha256) needed.Add(e);
        }
        // Seed entries whose path also appears among the regular files are skipped, so the regular
        // entry decides that path. Seed files are only placed where no file is yet; they are never
        // overwritten.
        needed.AddRange(Entries(manifest["seed"]).Where(e => !files.Any(f => f.Path == e.Path) && !File.Exists(Local(Paths.Game, e.Path))));

        // A manifest that names no runtime is fine only when one is already installed.
        var runtime = Entries(new JsonArray(manifest["runtime"]?.DeepClone())).FirstOrDefault();
        // The single runtime object is cloned into an array so Entries validates it like any file;
        // the clone is needed because a JsonNode can have only one parent. Java is replaced when
        // javaw.exe is absent or the installed stamp's hash differs, and a folder with no stamp
        // always differs.
        bool runtimeNeeded = runtime != null &&
            (!File.Exists(Path.Combine(Paths.Java, "bin", "javaw.exe")) || RuntimeInstalled() != runtime.Sha256);
        if (runtime == null && !File.Exists(Path.Combine(Paths.Java, "bin", "javaw.exe")))
        {
            Log.Write("the manifest names no runtime and none is installed");
            return Done(Outcome.Failed, installed, "The update has no Java runtime in it - cannot install.");
        }

        int swapped = 0;
        // When every file verifies and Java is current nothing is staged or moved, and the run
        // only rewrites settings and state.
        if (needed.Count > 0 || runtimeNeeded)
        {
            // Checked before anything is deleted or downloaded, so a running game leaves both
            // staging and the live files untouched.
            if (!JarWritable()) { Log.Write("aborted: the jar is locked"); return Done(Outcome.Busy, installed, "The game is running - close it to update."); }
            long total = needed.Sum(e => e.Size) + (runtimeNeeded ? runtime!.Size : 0);
            Log.Write($"updating {installed} -> {want}: {needed.Count} file(s){(runtimeNeeded ? " and Java" : "")}, {total / 1048576.0:0.0} MB");
            // Staging starts empty each time, so leftovers from an aborted run are never
            // installed.
            TryDelete(Paths.Staging);
            Directory.CreateDirectory(Paths.Staging);
            long done = 0;
            try
            {
                foreach (var e in needed)
                {
                    // Game files are staged under Staging\game with the manifest's folder layout.
                    await Fetch(filesBase + e.Path, Local(Path.Combine(Paths.Staging, "game"), e.Path), e, done, total);
                    done += e.Size;
                }
                if (runtimeNeeded)
                {
                    string zip = Path.Combine(Paths.Staging, "runtime.zip");
                    await Fetch(filesBase + runtime!.Path, zip, runtime, done, total);
                    progress("Unpacking Java...", 0.97);
                    System.IO.Compression.ZipFile.ExtractToDirectory(zip, Path.Combine(Paths.Staging, "java"));
                    // An archive without bin\javaw.exe at its top level is rejected before the
                    // live Java folder is touched.
                    if (!File.Exists(Path.Combine(Paths.Staging, "java", "bin", "javaw.exe")))
                        throw new IOException("the runtime has no bin\\javaw.exe");
                    // The stamp is written into the staged folder so it moves in together with the
                    // runtime it describes.
                    File.WriteAllText(Path.Combine(Paths.Staging, "java", RuntimeStamp),
                        new JsonObject { ["sha256"] = runtime!.Sha256, ["path"] = runtime!.Path }.ToJsonString());
                }
            }
            catch (Exception ex)
            {
                // Any download, size, hash or unpack failure discards all of staging and leaves
                // the installed files as they were.
                TryDelete(Paths.Staging);
                Log.Write("aborted: " + ex.Message);
                return Done(Outcome.Failed, installed, GameInstalled() ? "The update did not download cleanly; nothing was changed. Starting the game you have." : "The download did not finish cleanly. Try again.");
            }

            // The jar is moved last.
            progress("Installing...", 0.99);
            // Java is swapped first, then every non-jar file, and the jar last. Errors from here
            // on are not caught; they reach the caller with state.json unchanged, so the next run
            // checks again.
            if (runtimeNeeded) { SwapFolder(Path.Combine(Paths.Staging, "java"), Paths.Java); swapped++; }
            foreach (var e in needed.Where(e => e.Path != Jar).Concat(needed.Where(e => e.Path == Jar)))
            {
                string target = Local(Paths.Game, e.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Local(Path.Combine(Paths.Staging, "game"), e.Path), target, true);
                swapped++;
            }
            TryDelete(Paths.Staging);
        }

        // Merge the manifest's settings into pad.conf.
        Directory.CreateDirectory(Path.Combine(Paths.Game, "Cache"));
        // Each setting is passed as its text form, with a JSON null becoming an empty string.
        if (manifest["pad_conf"] is JsonObject conf)
            PadConf.Merge(Path.Combine(Paths.Game, "pad.conf"), conf.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? ""));

        if (manifest["delete"] is JsonArray dels)
            foreach (var d in dels)
            {
                string p = Path.GetFullPath(Local(Paths.Game, (string?)d ?? ""));
                // Deletion is limited to existing files whose normalised path starts with the game
                // folder plus a separator; directories are never removed.
                if (p.StartsWith(Paths.Game + Path.DirectorySeparatorChar) && File.Exists(p)) File.Delete(p);
            }

        // ip.txt is written only when the manifest gives a host, and port.txt additionally needs a
        // port; otherwise the existing files stay.
        if (manifest["server"]?["host"] is { } host)
        {
            File.WriteAllText(Path.Combine(Paths.Game, "Cache", "ip.txt"), (string)host! + "\n");
            if (manifest["server"]?["port"] is { } port) File.WriteAllText(Path.Combine(Paths.Game, "Cache", "port.txt"), port + "\n");
        }
        WriteSite(config);
        // Written last, this records the version and content stamp that the next run's up-to-date
        // check compares against.
        File.WriteAllText(Path.Combine(Paths.Game, "state.json"),
            new JsonObject { ["client_version"] = want, ["content"] = wantContent }.ToJsonString());
        Log.Write(swapped > 0 ? "updated to " + want + ", " + swapped + " item(s)" : "verified " + want);
        // A run that moved nothing, such as a repair that found every file intact, reports
        // UpToDate but returns the manifest version.
        return Done(swapped > 0 ? Outcome.Updated : Outcome.UpToDate, want,
            swapped > 0 ? "Updated to version " + want + "." : "Up to date.");
    }

    /// <summary>Keep Cache/site.txt in step with the configured VALBETRA site.</summary>
    public static void WriteSite(Config config)
    {
        try
        {
            // Does nothing until the game's Cache folder exists and never creates it; write errors
            // are only logged.
            if (!Directory.Exists(Path.Combine(Paths.Game, "Cache"))) return;
            File.WriteAllText(Path.Combine(Paths.Game, "Cache", "site.txt"), Endpoints.Site(config) + "\n");
        }
        catch (Exception ex) { Log.Write("site.txt not written: " + ex.Message); }
    }

    /// <summary>
    /// Paths under update/ or ending in .cmd are never checked or downloaded; both tests ignore
    /// case.
    /// </summary>
    private static bool Wanted(string path) =>
        !path.StartsWith("update/", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);

    private async Task Fetch(string url, string dest, Entry e, long doneBefore, long total)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        Exception? last = null;
        // Two attempts per file; each restarts from the first byte, overwriting the partial file,
        // and only the last error is rethrown.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                // Completing at the headers lets the body stream to disk instead of being buffered
                // whole.
                using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync();
                    using var dst = File.Create(dest);
                    var buf = new byte[81920];
                    long got = 0; int r;
                    while ((r = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, r); got += r;
                        // Stops as soon as more bytes arrive than the manifest size, so an
                        // oversized response is never written out in full.
                        if (got > e.Size) throw new IOException("longer than the manifest says");
                        // Download progress spans 0.05 to 0.95 over all bytes: with 10 MB total, 4
                        // MB already done and 1 MB of this file, it reports 0.05 + 0.9 * 5 / 10 =
                        // 0.5.
                        progress("Downloading " + e.Path, 0.05 + 0.9 * (doneBefore + got) / Math.Max(1, total));
                    }
                    if (got != e.Size) throw new IOException($"short read: {got} of {e.Size} bytes");
                }
                if (Sha(dest) != e.Sha256) throw new IOException("SHA-256 does not match the manifest");
                return;
            }
            catch (Exception ex) { last = ex; Log.Write($"download {e.Path} attempt {attempt}: {ex.Message}"); }
        }
        throw new IOException(e.Path + ": " + last?.Message, last);
    }

    // The old copy is kept as <dir>.old and moved back if the rename fails; it is deleted once the
    // new folder is in place.
    private static void SwapFolder(string from, string to)
    {
        // A stale .old folder is removed first so the move-aside cannot collide with it.
        string old = to + ".old";
        TryDelete(old);
        if (Directory.Exists(to)) Directory.Move(to, old);
        try { Directory.Move(from, to); }
        catch
        {
            if (Directory.Exists(old) && !Directory.Exists(to)) Directory.Move(old, to);
            throw;
        }
        TryDelete(old);
    }

    private static string? RuntimeInstalled()
    {
        try
        {
            string p = Path.Combine(Paths.Java, RuntimeStamp);
            // A read or parse error counts as no stamp, which makes Run replace Java.
            return File.Exists(p) ? (string?)JsonNode.Parse(File.ReadAllText(p))?["sha256"] : null;
        }
        catch { return null; }
    }

    internal static bool JarWritable(string? game = null)
    {
        string jar = Path.Combine(game ?? Paths.Game, Jar);
        if (!File.Exists(jar)) return true;
        // FileShare.None makes the open fail while any other handle is open on the jar; a missing
        // jar counts as writable.
        try { using var _ = new FileStream(jar, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
        catch { return false; }
    }

    private static JsonNode? ReadState()
    {
        // A corrupt state.json is treated as absent, so InstalledVersion is 0 and the up-to-date
        // check cannot pass.
        try { string p = Path.Combine(Paths.Game, "state.json"); return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) : null; }
        catch { return null; }
    }

    private static IEnumerable<Entry> Entries(JsonNode? node)
    {
        // Only arrays are read. Entries with an empty path, any ".." or a rooted path are dropped,
        // keeping paths relative to the folder they are combined with. A missing size becomes -1
        // and a missing hash an empty string.
        if (node is not JsonArray arr) yield break;
        foreach (var o in arr)
        {
            if (o == null) continue;
            string p = (string?)o["path"] ?? "";
            if (p.Length == 0 || p.Contains("..") || Path.IsPathRooted(p)) continue;
            yield return new Entry { Path = p, Size = o["size"]?.GetValue<long>() ?? -1, Sha256 = ((string?)o["sha256"] ?? "").ToLowerInvariant() };
        }
    }

    /// <summary>
    /// Manifest paths use forward slashes, e.g. "Cache/a.dat" becomes root\Cache\a.dat.
    /// </summary>
    private static string Local(string root, string manifestPath) =>
        Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar));

    public static string Sha(string path)
    {
        using var f = File.OpenRead(path);
        // Lowercase hex so it matches the lowercased manifest hashes.
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    private static async Task<JsonNode> GetJson(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // No-cache asks caches along the way to revalidate, so a newly published latest.json is
        // seen.
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var resp = await Http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        // A failing status and malformed JSON both throw, and Run maps those to Offline.
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
    }

    public static void TryDelete(string dir)
    {
        // Failures are logged, not thrown, so callers continue even if the folder stays.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { Log.Write("could not delete " + dir + ": " + ex.Message); }
    }

    private Result Done(Outcome o, int version, string message)
    {
        // The final message also goes through the callback at 1, so the UI shows the text the
        // Result carries.
        progress(message, 1);
        return new Result { Outcome = o, Version = version, Message = message };
    }
}
