/*
 * Copies the running launcher executable into the chosen folder under a fixed name and writes that
 * folder's settings if it has none. It then records and registers the install and optionally adds
 * desktop and Start menu shortcuts, returning the copied executable's path.
 */
namespace Valbetra.Launcher;

/// <summary>
/// Copies the launcher into its own folder and registers it.
/// </summary>
public static class Installer
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string Install(string dir, bool desktop, bool startMenu, Config? from = null)
    {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        string dest = Path.Combine(dir, Paths.ExeName);
        string self = Environment.ProcessPath!;
        // The copy is skipped when the launcher already runs from the destination, compared
        // case-insensitively; otherwise an existing copy is overwritten.
        if (!string.Equals(Path.GetFullPath(self), dest, StringComparison.OrdinalIgnoreCase)) File.Copy(self, dest, true);
        // Write the folder's own settings once, unless they are already there.
        if (!File.Exists(Path.Combine(dir, Paths.ConfigName))) { Paths.Use(dir); (from ?? new Config()).Save(dir); }
        Paths.RecordInstall(dir);
        Uninstaller.Register(dir, true);
        // Both shortcuts target the copied executable and start in the install folder, and each
        // can be left out independently.
        if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "RS Classic Continuum.lnk"), dest, dir);
        if (startMenu) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "RS Classic Continuum.lnk"), dest, dir);
        Log.Write("installed to " + dir);
        return dest;
    }

    // Shortcuts are made through the WScript.Shell COM object.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Shortcut(string lnk, string target, string workDir)
    {
        try
        {
            // Late binding through dynamic needs no COM reference at compile time; an unknown
            // ProgID makes CreateInstance throw, which the catch logs.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = workDir;

            // The first icon embedded in the exe itself.
            sc.IconLocation = target + ",0";
            sc.Description = "RS Classic Continuum";
            sc.Save();
        }
        catch (Exception ex)
        {
            // A missing shortcut is not worth losing the whole install.
            Log.Write("shortcut " + lnk + " not made: " + ex.Message);
        }
    }
}
