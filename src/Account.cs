/*
 * Signs the player in to the account service at the resolved api endpoint and asks it for the
 * account summary and the play token. A session signed in with "stay" is kept in account.dat, so
 * the next start is still signed in; otherwise it lasts as long as this process. Without an api
 * endpoint every call is refused before anything is sent.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Valbetra.Launcher;

public sealed class Account
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>The session of a sign-in without "stay", shared by every Account of this process.</summary>
    private static string? processSession;

    private readonly Config config;
    private string? session;

    /// <summary>The service's answer: Body is its JSON, Error its reason when it refused.</summary>
    public sealed class Reply
    {
        public bool Ok;
        public int Status;
        public string? Error;
        public JsonNode? Body;
    }

    public Account(Config config)
    {
        this.config = config;
        session = processSession;
        try { if (session == null && File.Exists(Paths.AccountFile)) session = (string?)JsonNode.Parse(File.ReadAllText(Paths.AccountFile))?["session"]; }
        catch (Exception ex) { Log.Write("account.dat not read: " + ex.Message); }
    }

    public bool SignedIn => session != null;

    public async Task<Reply> SignIn(string? name, string? password, bool stay)
    {
        var r = await Call(HttpMethod.Post, "signin", new JsonObject { ["name"] = name ?? "", ["password"] = password ?? "" });
        if (!r.Ok) return r;
        session = (string?)r.Body?["session"];
        processSession = stay ? null : session;
        if (stay) File.WriteAllText(Paths.AccountFile, new JsonObject { ["session"] = session }.ToJsonString());
        else File.Delete(Paths.AccountFile);
        Log.Write("signed in as " + name + (stay ? ", staying signed in" : ""));
        return r;
    }

    public Task<Reply> Summary() => Call(HttpMethod.Get, "account", null);

    public Task<Reply> PlayToken() => Call(HttpMethod.Post, "play-token", null);

    public async Task SignOut()
    {
        if (session != null) await Call(HttpMethod.Post, "signout", null);
        session = processSession = null;
        File.Delete(Paths.AccountFile);
        Log.Write("signed out");
    }

    private async Task<Reply> Call(HttpMethod method, string path, JsonNode? body)
    {
        var api = Endpoints.Resolve(config.Api, "api").Url;
        if (api == "") return new Reply { Error = "no account service is configured" };
        try
        {
            using var req = new HttpRequestMessage(method, api.TrimEnd('/') + "/" + path);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            if (session != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session);
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            var json = text.Length > 0 ? JsonNode.Parse(text) : null;
            return new Reply
            {
                Ok = resp.IsSuccessStatusCode,
                Status = (int)resp.StatusCode,
                Error = resp.IsSuccessStatusCode ? null : (string?)json?["error"] ?? resp.ReasonPhrase,
                Body = json,
            };
        }
        catch (Exception ex)
        {
            Log.Write("account service " + path + ": " + ex.Message);
            return new Reply { Error = ex.Message };
        }
    }
}
