// net48 has no Application.SetHighDpiMode / HighDpiMode (added in .NET Core 3.0).
// A C# 14 static extension member keeps the modern call site compiling unchanged.
// On net48 it is a no-op: the DPI mode is the Framework's default, as no app.manifest or app.config sets one.
#if NETFRAMEWORK
namespace System.Windows.Forms
{
    [Microsoft.CodeAnalysis.Embedded]
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    [Microsoft.CodeAnalysis.Embedded]
    internal static class HighDpiModeShim
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
#endif
