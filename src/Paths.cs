/*
 * Holds the launcher's root folder and the paths derived from it, and records the install folder
 * in the current user's registry. Use must run before any derived path is read, since each one
 * combines Root, which starts out null. Program calls it with either the detected install folder
 * or a temporary setup folder.
 */
namespace Valbetra.Launcher;

public static class Paths
{
    public const string ExeName = "RS-Classic-Continuum.exe";
    public const string ConfigName = "launcher.json";

    internal const string RegKey = @"Software\VALBETRA";

    public static string Root { get; private set; }

    public static string Game => System.IO.Path.Combine(Root, "game");
    public static string Java => System.IO.Path.Combine(Root, "java");
    public static string Logs => System.IO.Path.Combine(Root, "logs");
    public static string Staging => System.IO.Path.Combine(Root, "staging");
    public static string AccountFile => System.IO.Path.Combine(Root, "account.dat");
    public static string WebViewData => System.IO.Path.Combine(Root, "webview");
    public static string Exe => System.IO.Path.Combine(Root, ExeName);

    public static string DefaultInstallDir =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "RS Classic Continuum");

    public static void Use(string root)
    {
        // Root is made absolute, and both it and the logs folder are created, so Logs exists right
        // after this call.
        Root = System.IO.Path.GetFullPath(root);
        System.IO.Directory.CreateDirectory(Root);
        System.IO.Directory.CreateDirectory(Logs);
    }

    public static string? InstalledHere()
    {
        var here = System.IO.Path.GetDirectoryName(System.Environment.ProcessPath ?? "");
        // A folder counts as installed only when launcher.json sits beside the running executable.
        return here is not null && System.IO.File.Exists(System.IO.Path.Combine(here, ConfigName)) ? here : null;
    }

    public static string? RecordedInstall()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey);
            // The recorded folder is returned only while the launcher executable still exists
            // there; any registry error also gives null.
            return k?.GetValue("InstallDir") is string d && System.IO.File.Exists(System.IO.Path.Combine(d, ExeName)) ? d : null;
        }
        catch { return null; }
    }

    public static void RecordInstall(string dir)
    {
        // CreateSubKey opens the key or creates it, so a later install overwrites InstallDir.
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey);
        k.SetValue("InstallDir", dir);
    }
}
