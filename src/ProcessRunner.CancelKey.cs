using System;

internal sealed partial class ProcessRunner
{
    /// <summary>
    /// Kills the running tool; the program then ends as Ctrl+C does, because the event is not
    /// cancelled.
    /// </summary>
    private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
    {
        try
        {
            currentProcess.Kill();
        }
        catch (InvalidOperationException)
        {
            // Not yet started, or already ended.
        }
    }
}
