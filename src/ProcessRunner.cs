/*
 * Runs an external command twice on one input file and keeps an output only if it is smaller than
 * every file measured before it. The first run's output is compared with the input. The second
 * run's output is compared with the smaller of those two. Outputs that are not smaller are
 * deleted. Each step reports a failure to the console and stops. The shared Process field is
 * replaced between the two runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

internal sealed partial class ProcessRunner
{
    /// <summary>
    /// These characters would break the argument that args[1] is spliced into, so such a value is
    /// refused before any command is run.
    /// </summary>
    private static readonly char[] UnsafeArgumentChars = { '"', ' ', '\t', '\r', '\n' };

    /// <summary>
    /// Volatile because the second run replaces this instance, while the cancel-key handler
    /// registered in Main runs on another thread.
    /// </summary>
    private static volatile Process currentProcess = new Process();

    private static void Main(string[] args)
    {
        Console.CancelKeyPress += OnCancelKeyPress;
        // Main blocks until the whole async sequence finishes, and only then disposes whichever
        // Process is current.
        RunAsync(args).Wait();
        currentProcess.Dispose();
    }

    private static async Task RunAsync(string[] args)
    {
        Console.WriteLine(string.Empty);
        args = CommandLine.SplitArguments(args, '?');
        // The rest of the method needs exactly three values: the input path, the first run's
        // option and the level for the second run.
        if (args.Length != 3)
        {
            Console.WriteLine(ResourceStrings.GetString(1693976724));
            Console.WriteLine(ResourceStrings.GetString(1693976672));
            Console.WriteLine(string.Empty);
            Console.WriteLine(ResourceStrings.GetString(1693976668));
            return;
        }

        await ThreadPoolTasks.ContinuationAwaiter;

        string inputPath = args[0];
        // An input that already ends in either output suffix is refused, so an output file is
        // never taken as a new input.
        if (inputPath.EndsWith(ResourceStrings.GetString(1693977062)) || inputPath.EndsWith(ResourceStrings.GetString(1693977072)))
        {
            Console.WriteLine(ResourceStrings.GetString(1693977082));
            return;
        }

        FileInfo info;
        long smallestLength;
        try
        {
            info = await AwaitExtensions.WithoutContext<FileInfo>(StringExtensions.GetFileInfoAsync(inputPath));
            // The input's own size is the first size that any output must beat.
            smallestLength = info.Length;
        }
        catch (IOException)
        {
            Console.WriteLine(string.Concat(inputPath, ResourceStrings.GetString(1693977037)));
            return;
        }

        // Any earlier output at this path is deleted first, so the size read after the run belongs
        // to this run's file.
        string outputPath = string.Concat(inputPath, ResourceStrings.GetString(1693977062));
        try
        {
            await AwaitExtensions.WithoutContext(StringExtensions.DeleteAsync(outputPath));
        }
        catch (IOException)
        {
            Console.WriteLine(string.Concat(outputPath, ResourceStrings.GetString(1693977055)));
            return;
        }

        if (args[1].IndexOfAny(UnsafeArgumentChars) >= 0)
        {
            Console.WriteLine(ResourceStrings.GetString(1693976929));
            return;
        }

        try
        {
            // Any exception from the run counts as failure, not just I/O errors.
            await CommandLine.RunProcessAsync(currentProcess, string.Concat(new string[] { ResourceStrings.GetString(1693976886), args[1], ResourceStrings.GetString(1693976846), inputPath, ResourceStrings.GetString(1693976857) }), ProcessPriorityClass.Idle, new Action<string>(Console.WriteLine));
        }
        catch
        {
            Console.WriteLine(ResourceStrings.GetString(1693976929));
            return;
        }

        long outputLength;
        try
        {
            info = await AwaitExtensions.WithoutContext<FileInfo>(StringExtensions.GetFileInfoAsync(outputPath));
            outputLength = info.Length;
        }
        catch (IOException)
        {
            Console.WriteLine(string.Concat(outputPath, ResourceStrings.GetString(1693977037)));
            return;
        }

        // For example, with a 1000-byte input, a 900-byte output is kept and the target drops to
        // 900. A 1200-byte output is deleted and the target stays 1000.
        if (outputLength < smallestLength)
        {
            smallestLength = outputLength;
        }
        else
        {
            try
            {
                await AwaitExtensions.WithoutContext(StringExtensions.DeleteAsync(outputPath));
            }
            catch (IOException)
            {
                Console.WriteLine(string.Concat(outputPath, ResourceStrings.GetString(1693977055)));
                return;
            }
        }

        outputPath = string.Concat(inputPath, ResourceStrings.GetString(1693977072));
        try
        {
            await AwaitExtensions.WithoutContext(StringExtensions.DeleteAsync(outputPath));
        }
        catch (IOException)
        {
            Console.WriteLine(string.Concat(outputPath, ResourceStrings.GetString(1693977055)));
            return;
        }

        string level = args[2];
        byte parsedLevel;
        // Only checks that the level is an integer 0-255, and stops silently if not; the original
        // text, less the white space that the check allows around it, is what gets passed on.
        if (!byte.TryParse(level, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out parsedLevel))
        {
            return;
        }

        // The first Process has already been started, so it is released and the second run gets a
        // fresh one.
        currentProcess.Dispose();
        currentProcess = new Process();
        try
        {
            await CommandLine.RunProcessAsync(currentProcess, string.Concat(new string[] { ResourceStrings.GetString(1693976896), level.Trim(), ResourceStrings.GetString(1693976846), inputPath, ResourceStrings.GetString(1693976857) }), ProcessPriorityClass.Idle, new Action<string>(Console.WriteLine));
        }
        catch
        {
            Console.WriteLine(ResourceStrings.GetString(1693976919));
            return;
        }

        try
        {
            info = await AwaitExtensions.WithoutContext<FileInfo>(StringExtensions.GetFileInfoAsync(outputPath));
            outputLength = info.Length;
        }
        catch (IOException)
        {
            Console.WriteLine(string.Concat(outputPath, ResourceStrings.GetString(1693977037)));
            return;
        }

        // With a target of 900, an 850-byte second output is kept and the method returns. Any
        // first output kept earlier also stays on disk.
        if (outputLength < smallestLength)
        {
            return;
        }

        try
        {
            // The second output is not smaller than the target, so it is deleted. A failure here
            // is still reported.
            await AwaitExtensions.WithoutContext(StringExtensions.DeleteAsync(outputPath));
        }
        catch (IOException)
        {
            Console.WriteLine(string.Concat(outputPath, ResourceStrings.GetString(1693977055)));
        }
    }
}
