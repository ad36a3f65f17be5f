using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Finds eCW's window and asks Windows about windows. Where user32 is missing (not Windows), each
/// call answers as Windows does when it finds nothing.
/// </summary>
internal static class EcwWindowTracker
{
    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern IntPtr NativeGetWindow(IntPtr hWnd, uint cmd);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr NativeGetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool NativeIsIconic(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool NativeIsWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr NativeSetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int NativeSetWindowLong(IntPtr hWnd, int index, int value);

    internal static IntPtr GetWindow(IntPtr hWnd, uint cmd) => Ask(() => NativeGetWindow(hWnd, cmd), IntPtr.Zero);

    internal static IntPtr GetForegroundWindow() => Ask(NativeGetForegroundWindow, IntPtr.Zero);

    internal static bool IsIconic(IntPtr hWnd) => Ask(() => NativeIsIconic(hWnd), false);

    internal static bool IsWindow(IntPtr hWnd) => Ask(() => NativeIsWindow(hWnd), false);

    /// <summary>Makes <paramref name="owner"/> the native owner of <paramref name="window"/> (GWLP_HWNDPARENT).</summary>
    internal static void SetOwner(IntPtr window, IntPtr owner) => Ask(() => IntPtr.Size == 8
        ? NativeSetWindowLongPtr(window, -8, owner)
        : (IntPtr)NativeSetWindowLong(window, -8, owner.ToInt32()), IntPtr.Zero);

    /// <summary>The main window of the running eCW (WinProjectE), or zero.</summary>
    internal static IntPtr Find()
    {
        foreach (var process in Process.GetProcessesByName("WinProjectE"))
        {
            using (process)
            {
                if (process.MainWindowHandle != IntPtr.Zero) return process.MainWindowHandle;
            }
        }
        return IntPtr.Zero;
    }

    private static T Ask<T>(Func<T> call, T nothing)
    {
        try { return call(); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return nothing; }
    }
}
