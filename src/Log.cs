/*
 * Appends timestamped lines to the launcher log under the install folder, optionally echoing them
 * to the console. It also reads back the tail of this log and the client log for display. Write
 * failures are swallowed, so logging never interrupts the launcher.
 */
namespace Valbetra.Launcher;

/// <summary>
/// Appends to &lt;dir&gt;\logs\launcher.log and keeps one .1 generation.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serializes the size check, rotation and append across threads of this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string? LauncherLog => Paths.Root == null ? null : Path.Combine(Paths.Logs, "launcher.log");
    public static string? ClientLog => Paths.Root == null ? null : Path.Combine(Paths.Logs, "client.log");

    public static bool Echo { get; set; }

    /// <summary>Switch the file logging off for the rest of the process.</summary>
    public static bool Off { get; set; }

    public static void Write(string line)
    {
        string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line;
        // The console gets the line without its timestamp.
        if (Echo) { try { Console.WriteLine(line); } catch { } }
        string? path = LauncherLog;
        // Nothing is written to disk before the folder is known.
        if (path == null || Off) return;
        lock (Gate)
        {
            try
            {
                var fi = new FileInfo(path);
                // Past 256 KB (262144 bytes) the file becomes .1, replacing the previous .1, so at
                // most two files exist.
                if (fi.Exists && fi.Length > 256 * 1024) File.Move(path, path + ".1", true);
                File.AppendAllText(path, s + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>The last lines of both logs, as one block.</summary>
    public static string Tail(int lines = 200)
    {
        return "== launcher.log ==" + Environment.NewLine + TailOf(LauncherLog, lines)
             + Environment.NewLine + "== client.log ==" + Environment.NewLine + TailOf(ClientLog, lines);
    }

    private static string TailOf(string? path, int lines)
    {
        try
        {
            if (path == null || !File.Exists(path)) return "(none)";
            // Shared read, write and delete access lets the tail be read while the file is still
            // being written or rotated.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            var all = sr.ReadToEnd().Split('\n');
            // With 500 pieces and lines = 200, skip is 300 and pieces 300 to 499 are joined; a
            // shorter file is returned whole.
            int skip = Math.Max(0, all.Length - lines);
            return string.Join("\n", all, skip, all.Length - skip);
        }
        catch (Exception ex) { return "(could not read: " + ex.Message + ")"; }
    }
}
