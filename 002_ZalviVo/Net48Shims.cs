// net48 has no Application.SetHighDpiMode / HighDpiMode (added in .NET Core 3.0).
// A C# 14 static extension member keeps the modern call site compiling unchanged.
// On Windows/net48 the DPI mode comes from app.manifest / app.config instead; under Mono it is a no-op.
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
