/*
 * Reads and edits clientSettings.conf in the game folder, parsing it with PadConf.Read but writing
 * it with its own loop, which spells lines as key=value without spaces.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valbetra.Launcher;

public static class ClientSettings
{
    public static string FilePath => System.IO.Path.Combine(Paths.Game, "clientSettings.conf");

    public static System.Collections.Generic.Dictionary<string, string> Read() => PadConf.Read(FilePath);

    public static void Set(System.Collections.Generic.IDictionary<string, string> values)
    {
        var lines = System.IO.File.Exists(FilePath) ? System.IO.File.ReadAllLines(FilePath).ToList() : new List<string>();
        // The ordinal copy serves as a to-do list: each key is removed once written, so only its
        // first line in the file is updated and later duplicate lines keep their old values.
        var pending = new Dictionary<string, string>(values, System.StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            if (pending.TryGetValue(key, out var v))
            {
                lines[i] = key + "=" + v;
                pending.Remove(key);
            }
        }
        // Whatever remains was not found in the file and is appended.
        foreach (var kv in pending) lines.Add(kv.Key + "=" + kv.Value);

        System.IO.Directory.CreateDirectory(Paths.Game);
        System.IO.File.WriteAllLines(FilePath, lines);
    }
}
