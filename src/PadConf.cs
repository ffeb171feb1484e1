/*
 * Reads and updates plain key = value text files such as pad.conf. Read builds a case-sensitive
 * map, skipping blank lines and lines starting with #. Merge rewrites matching lines in place and
 * appends keys the file lacked, leaving comments and all other lines as they were.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valbetra.Launcher;

public static class PadConf
{
    public static readonly string[] Bindings =
    {
        "act", "options", "back", "confirm", "retreat", "target.next", "target.prev",
        "panel", "teleport", "quick.up", "quick.down", "quick.left", "quick.right",
    };

    public static readonly string[] Buttons = { "", "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "Back", "Start", "LS", "RS", "DPadUp", "DPadDown", "DPadLeft", "DPadRight" };

    public static Dictionary<string, string> Read(string path)
    {
        var d = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // A missing file yields an empty map rather than an error.
        if (!System.IO.File.Exists(path)) return d;
        foreach (var raw in System.IO.File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var eq = line.IndexOf('=');
            // eq > 0 requires a non-empty key before the first '=', so "=x" and lines without '='
            // are dropped; the value keeps any further '=' signs, and a repeated key keeps its
            // last value. Example: " tick.ms = 16 " gives key tick.ms and value 16.
            if (eq > 0) d[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return d;
    }

    public static void Merge(string path, IDictionary<string, string> values)
    {
        var lines = System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path).ToList() : new List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            if (values.TryGetValue(key, out var v))
            {
                // Every line holding a matching key is rewritten, so duplicates all take the new
                // value, spelled with spaces around '='.
                lines[i] = key + " = " + v;
                seen.Add(key);
            }
        }
        // Keys that never matched a line are appended at the end, in the dictionary's enumeration
        // order.
        foreach (var kv in values.Where(kv => !seen.Contains(kv.Key)))
            lines.Add(kv.Key + " = " + kv.Value);

        // The folder is created first so writing a new file does not fail; path must contain a
        // directory part for GetDirectoryName to return one.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllLines(path, lines);
    }
}
