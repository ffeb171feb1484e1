/*
 * Bridges for the newer .NET calls the launcher is written against, on .NET Framework 4.8 (and so
 * under Mono): Application.SetHighDpiMode and, through Polyfill's Environment.ProcessPath, the
 * launcher's own .exe rather than the process image, which under Mono is mono itself.
 */
namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace Valbetra.Launcher
{
    public static class HighDpi
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        extension(System.Windows.Forms.Application)
        {
            /// <summary>Any aware mode becomes system awareness on Windows (SetProcessDPIAware); elsewhere nothing changes.</summary>
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) =>
                mode != System.Windows.Forms.HighDpiMode.DpiUnaware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }
    }
}

namespace Polyfills
{
    static partial class Polyfill
    {
        static Polyfill() => processPath = typeof(Polyfill).Assembly.Location;
    }
}
