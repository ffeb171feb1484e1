/*
 * Starts the game: the installed Java runtime's javaw.exe on the client jar, in the game folder,
 * with the signed-in name and play token when there are some. The client's output goes to the
 * client log, and the callback hears once, when the game ends, whether it crashed.
 */
using System.Diagnostics;

namespace Valbetra.Launcher;

public static class GameRunner
{
    private static readonly object ClientLogGate = new();

    public static Process Start(Config config, string? name, string? token, Action<bool> ended)
    {
        GameUpdater.WriteSite(config);
        var psi = new ProcessStartInfo(Path.Combine(Paths.Java, "bin", "javaw.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Paths.Game,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-jar");
        psi.ArgumentList.Add(GameUpdater.Jar);
        if (name != null && token != null)
        {
            psi.ArgumentList.Add(name);
            psi.ArgumentList.Add(token);
        }
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => ClientLine(e.Data);
        p.ErrorDataReceived += (_, e) => ClientLine(e.Data);
        var reported = 0;
        p.Exited += (_, _) =>
        {
            // The wait lets the last output lines reach the client log first.
            p.WaitForExit();
            Log.Write("game ended with exit code " + p.ExitCode);
            if (Interlocked.Exchange(ref reported, 1) == 0) ended(p.ExitCode != 0);
        };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        Log.Write($"game started, pid {p.Id}, " + (token != null ? "signed in as " + name : "signed out"));
        return p;
    }

    private static void ClientLine(string? line)
    {
        if (line == null || Log.ClientLog is not { } path) return;
        lock (ClientLogGate)
        {
            try { File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine); }
            catch { }
        }
    }
}
