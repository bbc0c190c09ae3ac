/*
 * Starts an external program from one command-line string and streams its output lines to a
 * callback. RunProcessAsync splits the string into program and arguments through ParseCommandLine,
 * sets up the given Process to run hidden with both output streams redirected, and starts it. It
 * then adjusts priority and returns one task over readers of standard output and standard error.
 * SplitArguments is a separate helper that joins words and cuts them again.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

public static class CommandLine
{
    /// <summary>
    /// The Process must not be started yet, because it is configured and started here. Both
    /// redirected streams feed the same doCallBack. The returned task tracks only the two readers,
    /// not the process's exit.
    /// </summary>
    public static Task RunProcessAsync(this Process process, string commandLine, ProcessPriorityClass priority, Action<string> doCallBack)
    {
        string program;
        string args;
        // An InvalidOperationException while parsing or starting gives back a completed task, so
        // the caller sees neither output nor error. Any other failure is rethrown wrapped in an
        // InvalidOperationException with an empty message, such as the IndexOutOfRangeException
        // that ParseCommandLine raises for an empty commandLine.
        try
        {
            ParseCommandLine(commandLine, out program, out args);
            process.StartInfo.FileName = program;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
        }
        catch (InvalidOperationException)
        {
            return Task.CompletedTask;
        }
        catch (Exception innerException)
        {
            throw new InvalidOperationException(string.Empty, innerException);
        }
        process.PriorityClass = priority;
        // If turning off priority boost fails, the failure is ignored and the run goes on without
        // that setting.
        try
        {
            process.PriorityBoostEnabled = false;
        }
        catch
        {
        }
        // Both readers are created before the combined task is returned, and the task completes
        // only when both have finished.
        return Task.WhenAll(new Task[]
        {
            TextReaderExtensions.ReadLinesAsync(process.StandardOutput, doCallBack),
            TextReaderExtensions.ReadLinesAsync(process.StandardError, doCallBack)
        });
    }
    public static string[] SplitArguments(string[] words, char separator)
    {
        // Joins the words with single spaces, then cuts the joined text into pieces and drops any
        // empty ones.
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < words.Length; i++)
        {
            stringBuilder.Append(words[i]);
            if (i < words.Length - 1)
            {
                stringBuilder.Append(' ');
            }
        }
        return stringBuilder.ToString().Split(new char[]
        {
            '?'
        }, StringSplitOptions.RemoveEmptyEntries);
    }
    /// <summary>
    /// A leading double quote marks a quoted program path. Otherwise the first space-separated word
    /// is the program.
    /// </summary>
    public static void ParseCommandLine(string commandLine, out string program, out string args)
    {
        if (commandLine[0] == '"')
        {
            // For "my tool" -v the split gives "my tool" and " -v". Skipping the program's length
            // plus its two quotes, then trimming spaces, leaves args as "-v".
            string[] array = commandLine.Split(new char[]
            {
                '"'
            }, StringSplitOptions.RemoveEmptyEntries);
            program = array[0];
            args = commandLine.Substring(program.Length + 2).TrimStart(new char[]
            {
                ' '
            });
            return;
        }
        // Runs of spaces count as one break, so "tool  a b" gives the program "tool" and the words
        // "a" and "b".
        string[] array2 = commandLine.Split(new char[]
        {
            ' '
        }, StringSplitOptions.RemoveEmptyEntries);
        program = array2[0];
        StringBuilder stringBuilder = new StringBuilder(array2.Length > 1 ? array2[1].TrimStart(new char[]
        {
            ' '
        }) : string.Empty);
        // Each word from the third on is prefixed with a separator read from ResourceStrings, so
        // args is the second word followed by the rest in order. With only a program word, args is
        // empty.
        int j = 2;
        while (j < array2.Length)
        {
            stringBuilder.Append(ResourceStrings.GetString(1693976741) + array2[j++]);
        }
        args = stringBuilder.ToString();
    }
}
