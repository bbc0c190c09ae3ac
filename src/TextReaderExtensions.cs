using System;
using System.IO;
using System.Threading.Tasks;

public static class TextReaderExtensions
{
    /// <summary>
    /// Read TextReader line-by-line, invoking the callback on each non-empty line.
    /// </summary>
    public static Task ReadLinesAsync(this TextReader reader, Action<string> lineCallback)
    {
        return Core();

        // Completes at end of input, or faults if a read or the callback throws.
        async Task Core()
        {
            while (true)
            {
                // Read the next line.
                var readTask = AwaitExtensions.WithoutContext(reader.ReadLineAsync());

                var awaiter = readTask.GetAwaiter();

                // Wait for data.
                await awaiter;

                // Only null means end of input; an empty string is a blank line and the loop goes
                // on.
                var nextLine = awaiter.GetResult();

                // Nothing here? break.
                if (nextLine == null)
                    break;

                // Ignore blank lines.
                if (nextLine.Length > 0)
                {
                    // The next read starts only after the callback returns, so lines arrive in
                    // order.
                    lineCallback(nextLine);
                }
            }
        }
    }
}
