/*
 * Where the launcher finds the site, the account service (api) and the update server. A value
 * set in launcher.json wins; otherwise Refresh reads endpoints.json published at the update base,
 * and failing that the built-in site applies, while the api stays empty, so there is no account
 * service. The built-in hosts are names, never fixed addresses.
 */
using System.Text.Json.Nodes;

namespace Valbetra.Launcher;

public static class Endpoints
{
    public const string BuiltInSite = "https://www.valbetra.com/";
    public const string BuiltInUpdateBase = "https://updates.valbetra.com/";
    public const string FileName = "endpoints.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly Dictionary<string, string> Published = new();

    /// <summary>An endpoint's URL (empty when there is none) and how it was found.</summary>
    public sealed record Resolved(string Url, string How);

    public static string UpdateBase(Config config)
    {
        var b = config.UpdateBase.Length > 0 ? config.UpdateBase : BuiltInUpdateBase;
        return b.EndsWith("/") ? b : b + "/";
    }

    public static Resolved Resolve(string? value, string kind)
    {
        if (!string.IsNullOrEmpty(value)) return new Resolved(value!, "configured");
        lock (Published)
            if (Published.TryGetValue(kind, out var learned)) return new Resolved(learned, "published");
        return kind == "site" ? new Resolved(BuiltInSite, "built-in") : new Resolved("", "none");
    }

    public static string Site(Config config) => Resolve(config.Site, "site").Url;

    /// <summary>Learns the published site and api; a failure is logged and the start goes on.</summary>
    public static async Task Refresh(Config config)
    {
        try
        {
            var node = JsonNode.Parse(await Http.GetStringAsync(UpdateBase(config) + FileName));
            lock (Published)
                foreach (var kind in new[] { "site", "api" })
                    if ((string?)node?[kind] is { Length: > 0 } url) Published[kind] = url;
                    else Published.Remove(kind);
        }
        catch (Exception ex) { Log.Write("endpoints not refreshed: " + ex.Message); }
    }
}
