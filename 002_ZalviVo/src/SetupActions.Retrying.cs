using System.IO;

static partial class SetupActions
{
    /// <summary>
    /// Runs a file step again while another process still holds the file, for up to about ten
    /// seconds; the last failure is thrown.
    /// </summary>
    internal static void Retrying(Action step)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                step();
                return;
            }
            catch (Exception error) when (attempt < 20 && error is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(500);
            }
        }
    }
}
