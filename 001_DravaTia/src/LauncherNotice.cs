/// <summary>A message for the person at the computer, also when no window of ours is open.</summary>
internal static class LauncherNotice
{
    internal static void Show(string message)
    {
        Console.Error.WriteLine(message);
        MessageBox.Show(message, "Norlevia", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
