/*
 * Registers the install in the current user's list of installed programs, and removes it again:
 * headless or through the --uninstall dialog. What is still in use while this process runs is
 * deleted by a helper that waits for the process to end.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valbetra.Launcher;

public static class Uninstaller
{
    private const string EntryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALBETRA-Launcher";
    private const string Title = "RS Classic Continuum";

    /// <summary>Writes the uninstall entry; a fresh install also stamps its date.</summary>
    public static void Register(string root, bool fresh)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(EntryKey);
            var exe = Path.Combine(root, Paths.ExeName);
            k.SetValue("DisplayName", Title);
            k.SetValue("DisplayVersion", SelfUpdater.Current.ToString());
            k.SetValue("InstallLocation", root);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            if (fresh)
            {
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                Log.Write("registered the uninstall entry for " + root);
            }
        }
        catch (Exception ex) { Log.Write("uninstall entry not written: " + ex.Message); }
    }

    /// <summary>An install, as Paths.InstalledHere decides it: launcher.json beside the launcher's .exe.</summary>
    public static bool IsInstall(string root) =>
        File.Exists(Path.Combine(root, Paths.ExeName)) && File.Exists(Path.Combine(root, Paths.ConfigName));

    /// <summary>The running game keeps its jar open, so the jar cannot be opened alone.</summary>
    public static bool GameRunning(string root) => !GameUpdater.JarWritable(Path.Combine(root, "game"));

    /// <summary>Deletes what the launcher put into the folder, and its shortcuts; returns what is still in use.</summary>
    public static List<string> Remove(string root)
    {
        Log.Write("uninstalling " + root);
        // The logs folder goes as well, so nothing may be written into it again.
        Log.Off = true;
        var left = new List<string>();
        var shortcuts = new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }
            .Select(Environment.GetFolderPath).Where(d => d.Length > 0).Select(d => Path.Combine(d, Title + ".lnk"));
        var ours = new[] { "game", "java", "java.old", "staging", "logs", "webview", Paths.ConfigName, "account.dat",
            Paths.ExeName + ".new", Paths.ExeName + ".old", Paths.ExeName }.Select(n => Path.Combine(root, n));
        foreach (var p in ours.Concat(shortcuts))
        {
            try
            {
                if (Directory.Exists(p)) Directory.Delete(p, true);
                else if (File.Exists(p)) File.Delete(p);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left.Add(p); }
        }
        // The folder itself goes only when nothing else was kept in it.
        try { Directory.Delete(root); }
        catch (Exception) { if (left.Count > 0) left.Add(root); }
        return left;
    }

    /// <summary>Removes the uninstall entry and the recorded install, and has what is left deleted after this process.</summary>
    public static void Finish(string root, List<string> left)
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(EntryKey, false);
            using var k = Registry.CurrentUser.OpenSubKey(Paths.RegKey, true);
            if (k?.GetValue("InstallDir") != null) k.DeleteValue("InstallDir");
        }
        catch (Exception ex) { Log.Write("registry not cleaned: " + ex.Message); }
        if (left.Count == 0) return;
        var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
            + string.Join("; ", left.Where(p => p != root).Select(p => $"Remove-Item -LiteralPath '{p.Replace("'", "''")}' -Recurse -Force -ErrorAction SilentlyContinue"))
            + $"; try {{ [IO.Directory]::Delete('{root.Replace("'", "''")}') }} catch {{ }}";
        var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", script }) psi.ArgumentList.Add(a);
        try { Process.Start(psi); }
        catch (Exception ex) { Log.Write("could not leave a helper to delete " + string.Join(", ", left) + ": " + ex.Message); }
    }

    /// <summary>The --uninstall dialog; its result is the process's exit code.</summary>
    public static int Interactive(string? root)
    {
        if (root == null || !IsInstall(root))
        {
            MessageBox.Show(Title + " is not installed here.", "Uninstall " + Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        if (GameRunning(root))
        {
            MessageBox.Show("The game is running. Close it, then uninstall again.", "Uninstall " + Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
        if (MessageBox.Show($"Remove {Title} and its game files from {root}?", "Uninstall " + Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 1;
        var left = Remove(root);
        Finish(root, left);
        MessageBox.Show(left.Count == 0 ? Title + " was removed." : Title + " was removed; the last files go once this window closes.",
            "Uninstall " + Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
