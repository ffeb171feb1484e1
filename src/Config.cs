/*
 * The launcher's settings, kept as launcher.json in the install folder: the endpoints the command
 * line can set and whether the old-client import was answered. A missing or unreadable file gives
 * the defaults: the default channel and no endpoints, so the built-in ones apply.
 */
using System.Text.Json;

namespace Valbetra.Launcher;

public sealed class Config
{
    public const string DefaultChannel = "release";

    public string Api { get; set; } = "";
    public string Site { get; set; } = "";
    public string UpdateBase { get; set; } = "";
    public string Channel { get; set; } = DefaultChannel;
    public bool OldClientAnswered { get; set; }

    public static Config Load(string root)
    {
        var path = Path.Combine(root, Paths.ConfigName);
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<Config>(File.ReadAllText(path)) ?? new Config(); }
        catch (Exception ex) { Log.Write("launcher.json not read, using defaults: " + ex.Message); }
        return new Config();
    }

    public void Save(string root) =>
        File.WriteAllText(Path.Combine(root, Paths.ConfigName), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
