/*
 * Stand-in for the update server and the account service (not the real hosts).
 *   serve --dir D --port P [--users F]   serves the update tree in D on 127.0.0.1:P, and answers
 *       the account service under /api/ from the users file F: a JSON array of
 *       { "name", "password", "email", "confirmed" }.
 *   publish --game G --runtime R --out D [--channel C] [--version N] [--server HOST:PORT]
 *       [--site URL] [--api URL] [--launcher EXE --launcher-version V]
 *       publishes the game files in G as version N of channel C into D (sizes and SHA-256
 *       computed), with the folder R zipped as the Java runtime, the site and api in
 *       endpoints.json, and a launcher in launcher/.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Program
{
    public static int Main(string[] argv)
    {
        var o = new Dictionary<string, string>();
        for (var i = 1; i + 1 < argv.Length; i += 2) o[argv[i].TrimStart('-')] = argv[i + 1];
        string? Opt(string k) => o.TryGetValue(k, out var v) ? v : null;
        switch (argv.FirstOrDefault())
        {
            case "serve":
                using (var server = new Server(o["dir"], int.Parse(o["port"]), Opt("users")))
                {
                    Console.WriteLine($"serving {o["dir"]} on {server.Base}; Ctrl+C ends");
                    Thread.Sleep(Timeout.Infinite);
                }
                return 0;
            case "publish":
                Publisher.Publish(o["game"], o["runtime"], o["out"], Opt("channel") ?? "release", int.Parse(Opt("version") ?? "1"),
                    Opt("server"), Opt("site"), Opt("api"), Opt("launcher"), Opt("launcher-version"));
                Console.WriteLine("published to " + o["out"]);
                return 0;
        }
        Console.Error.WriteLine("usage: serve --dir D --port P [--users F] | publish --game G --runtime R --out D [...]");
        return 2;
    }
}

public static class Publisher
{
    public static void Publish(string game, string runtime, string outDir, string channel, int version,
        string? server = null, string? site = null, string? api = null, string? launcher = null, string? launcherVersion = null)
    {
        var files = Path.Combine(outDir, channel, version.ToString(), "files");
        Directory.CreateDirectory(files);
        var list = new JsonArray();
        foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var rel = f.Substring(game.TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
            var dest = Path.Combine(files, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, true);
            list.Add(Entry(rel, dest));
        }
        var zip = Path.Combine(files, "runtime.zip");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(runtime, zip);
        var manifest = new JsonObject
        {
            ["client_version"] = version,
            ["channel"] = channel,
            ["files"] = list,
            ["runtime"] = Entry("runtime.zip", zip),
        };
        if (server?.Split(':') is { Length: 2 } hostPort) manifest["server"] = new JsonObject { ["host"] = hostPort[0], ["port"] = int.Parse(hostPort[1]) };
        var text = manifest.ToJsonString();
        File.WriteAllText(Path.Combine(outDir, channel, version.ToString(), "manifest.json"), text);
        File.WriteAllText(Path.Combine(outDir, channel, "latest.json"),
            new JsonObject { ["client_version"] = version, ["content"] = Sha(Encoding.UTF8.GetBytes(text)) }.ToJsonString());
        if (site != null || api != null)
            File.WriteAllText(Path.Combine(outDir, "endpoints.json"), new JsonObject { ["site"] = site, ["api"] = api }.ToJsonString());
        if (launcher != null)
        {
            var dir = Path.Combine(outDir, "launcher");
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, Path.GetFileName(launcher));
            File.Copy(launcher, dest, true);
            var info = Entry(Path.GetFileName(launcher), dest);
            info["version"] = launcherVersion;
            File.WriteAllText(Path.Combine(dir, "latest.json"), info.ToJsonString());
        }
    }

    private static JsonObject Entry(string path, string file) =>
        new() { ["path"] = path, ["size"] = new FileInfo(file).Length, ["sha256"] = Sha(File.ReadAllBytes(file)) };

    private static string Sha(byte[] data)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }
}

public sealed class Server : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string dir;
    private readonly string? usersFile;
    private readonly Dictionary<string, string> sessions = new();

    public string Base { get; }

    public Server(string dir, int port, string? usersFile)
    {
        this.dir = Path.GetFullPath(dir);
        this.usersFile = usersFile;
        Base = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Base);
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Close();

    private void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); }
            catch (Exception) { return; }
            // A thread of its own for each request, so a busy thread pool in the host never holds one up.
            new Thread(() =>
            {
                try { Answer(c); }
                catch (Exception ex) { Reply(c, 500, new JsonObject { ["error"] = ex.Message }); }
            }) { IsBackground = true }.Start();
        }
    }

    private void Answer(HttpListenerContext c)
    {
        var path = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath).TrimStart('/');
        if (path.StartsWith("api/")) { Account(c, path.Substring(4)); return; }
        var file = Path.GetFullPath(Path.Combine(dir, path));
        if (c.Request.HttpMethod != "GET" || !file.StartsWith(dir + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            Reply(c, 404, new JsonObject { ["error"] = "not found" });
            return;
        }
        var data = File.ReadAllBytes(file);
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length);
        c.Response.Close();
    }

    private void Account(HttpListenerContext c, string call)
    {
        var users = usersFile != null && File.Exists(usersFile) ? JsonNode.Parse(File.ReadAllText(usersFile))!.AsArray() : new JsonArray();
        var bearer = c.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        string? name;
        lock (sessions) name = sessions.TryGetValue(bearer, out var n) ? n : null;
        var user = name == null ? null : users.FirstOrDefault(u => (string?)u?["name"] == name);
        switch (call)
        {
            case "signin":
            {
                var body = JsonNode.Parse(new StreamReader(c.Request.InputStream).ReadToEnd())!;
                var given = (string?)body["name"] ?? "";
                if (given.Length == 0) { Reply(c, 400, new JsonObject { ["error"] = "a name is needed" }); return; }
                user = users.FirstOrDefault(u => string.Equals((string?)u?["name"], given, StringComparison.OrdinalIgnoreCase));
                if (user == null || (string?)user["password"] != (string?)body["password"])
                {
                    Reply(c, 401, new JsonObject { ["error"] = "wrong name or password" });
                    return;
                }
                var session = Guid.NewGuid().ToString("N");
                lock (sessions) sessions[session] = (string)user["name"]!;
                Reply(c, 200, new JsonObject { ["session"] = session, ["name"] = (string)user["name"]! });
                return;
            }
            case "signout":
                lock (sessions) sessions.Remove(bearer);
                Reply(c, 200, new JsonObject());
                return;
        }
        if (user == null) { Reply(c, 401, new JsonObject { ["error"] = "not signed in" }); return; }
        var confirmed = (bool?)user["confirmed"] == true;
        switch (call)
        {
            case "account":
                Reply(c, 200, new JsonObject { ["name"] = name, ["email"] = (string?)user["email"], ["emailConfirmed"] = confirmed });
                return;
            case "play-token" when !confirmed:
                Reply(c, 403, new JsonObject { ["error"] = "confirm your e-mail address first", ["confirmEmail"] = true });
                return;
            case "play-token":
                Reply(c, 200, new JsonObject { ["name"] = name, ["token"] = Guid.NewGuid().ToString("N") });
                return;
        }
        Reply(c, 404, new JsonObject { ["error"] = "no such call" });
    }

    private static void Reply(HttpListenerContext c, int status, JsonNode body)
    {
        var data = Encoding.UTF8.GetBytes(body.ToJsonString());
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length);
        c.Response.Close();
    }
}
