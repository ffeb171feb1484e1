/*
 * Locates a previous client install and copies its controller mapping into the current game
 * folder. Find walks the lazily generated Candidates sequence and returns the full path of the
 * first folder that IsOldClient accepts, or null. That sequence starts with the path recorded in a
 * marker file under local app data, then goes through folders one and two levels below the
 * desktop, Downloads, Documents and the user profile. ImportPad then replaces the game's pad.conf
 * with the found one, keeping the current tick.ms value and a backup of the replaced file.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valbetra.Launcher;

public static class OldClient
{
    /// <summary>
    /// File name of the marker under LocalAppData; its first line, trimmed, names the folder to try
    /// before any scan.
    /// </summary>
    public const string Marker = "VALBETRA-old-client.txt";

    public static string LocalAppData
    {
        get
        {
            // The environment variable wins when it is set and non-empty, so a process started
            // with a redirected LOCALAPPDATA looks there; otherwise the shell folder is used.
            var env = System.Environment.GetEnvironmentVariable("LOCALAPPDATA");
            return string.IsNullOrEmpty(env)
                ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
                : env;
        }
    }

    public static string? Find()
    {
        foreach (var dir in Candidates())
        {
            // A folder that throws while being checked, for instance on denied access, is skipped
            // rather than ending the search.
            try
            {
                if (IsOldClient(dir)) return System.IO.Path.GetFullPath(dir);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Both pad.conf and update.conf must exist, and update.conf must hold a channel key whose
    /// value is exactly "aws", compared case-sensitively; the checks short-circuit, so update.conf
    /// is parsed only when both files are present.
    /// </summary>
    public static bool IsOldClient(string dir) =>
        System.IO.File.Exists(System.IO.Path.Combine(dir, "pad.conf"))
        && System.IO.File.Exists(System.IO.Path.Combine(dir, "update.conf"))
        && PadConf.Read(System.IO.Path.Combine(dir, "update.conf")).TryGetValue("channel", out var ch)
        && ch == "aws";

    public static void ImportPad(string dir)
    {
        var dest = System.IO.Path.Combine(Paths.Game, "pad.conf");
        // The current tick.ms is read before the file is overwritten so the user's value survives
        // the import; null means there was no file or no such key, and then the imported value
        // stays.
        string? savedTick = null;
        if (System.IO.File.Exists(dest))
        {
            PadConf.Read(dest).TryGetValue("tick.ms", out savedTick);
            // The replaced file is kept as pad.conf.before-import, overwriting any earlier backup.
            System.IO.File.Copy(dest, dest + ".before-import", overwrite: true);
        }
        System.IO.Directory.CreateDirectory(Paths.Game);
        System.IO.File.Copy(System.IO.Path.Combine(dir, "pad.conf"), dest, overwrite: true);
        if (savedTick is not null)
            PadConf.Merge(dest, new Dictionary<string, string> { ["tick.ms"] = savedTick });
        Log.Write("copied pad.conf from " + dir);
    }

    private static IEnumerable<string> Candidates()
    {
        var marker = System.IO.Path.Combine(LocalAppData, Marker);
        string? recorded = null;
        try { if (System.IO.File.Exists(marker)) recorded = System.IO.File.ReadLines(marker).FirstOrDefault()?.Trim(); }
        catch { }
        // The recorded path is yielded without checking that it exists; Find's IsOldClient check
        // rejects it if it is not an old client.
        if (!string.IsNullOrEmpty(recorded)) yield return recorded!;

        var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var roots = new[]
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
            System.IO.Path.Combine(userProfile, "Downloads"),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
            userProfile,
        };

        // Empty or missing roots are dropped, and a folder named by two roots is scanned once.
        foreach (var root in roots.Where(p => p.Length > 0 && System.IO.Directory.Exists(p)).Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            // Only children and grandchildren of each root are yielded, each child just before its
            // own children; deeper folders are never visited.
            foreach (var dir in Subdirs(root))
            {
                yield return dir;
                foreach (var sub in Subdirs(dir))
                    yield return sub;
            }
        }
    }

    private static string[] Subdirs(string dir)
    {
        try
        {
            return System.IO.Directory.GetDirectories(dir)
                .Where(d =>
                {
                    var name = System.IO.Path.GetFileName(d);
                    // Dot-folders and AppData are excluded by name, and hidden, system and
                    // reparse-point folders by attribute, which keeps the scan off junctions and
                    // symbolic links.
                    if (name.StartsWith(".") || name.Equals("AppData", System.StringComparison.OrdinalIgnoreCase))
                        return false;
                    return (System.IO.File.GetAttributes(d) & (System.IO.FileAttributes.Hidden
                                | System.IO.FileAttributes.System | System.IO.FileAttributes.ReparsePoint)) == 0;
                })
                .ToArray();
        }
        catch { return System.Array.Empty<string>(); }
    }
}
