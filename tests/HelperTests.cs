/*
 * Tests for the program's helpers: running and parsing command lines, reading lines, file calls
 * awaited off the caller's thread, scanning a folder tree, path and string helpers, thread-pool
 * runners, and a sorted set with cloning. xUnit builds a new instance for each test, so each test
 * gets its own temporary folder holding an empty "sub" folder. Expected text is built through S,
 * from the same resource table the helpers read. Tests that start tools need a POSIX shell and
 * chmod.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so the name is a single safe path
    /// segment.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    private static string S(int id) => ResourceStrings.GetString(id);

    public HelperTests()
    {
        Directory.CreateDirectory(Path.Combine(this.work, "sub"));
    }

    [Fact]
    public async Task CommandLineRunsPartsAndSplits()
    {
        string tool = Path.Combine(this.work, "sub", "a tool");
        // After a 0.3 s pause the script writes "out", an empty line and "err" to standard error;
        // the empty line is expected to be dropped, leaving two lines.
        File.WriteAllText(tool, "#!/bin/sh\nsleep 0.3\necho out\necho\necho err >&2\n");
        // Waiting for chmod matters: the mode must be set before the tool is launched.
        Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
        var lines = new List<string>();
        // The quotes keep the space in "a tool" from splitting the program name; the lock guards
        // the list in case the callback runs from more than one thread.
        await CommandLine.RunProcessAsync(new Process(), "\"" + tool + "\"", ProcessPriorityClass.Idle, line => { lock (lines) { lines.Add(line); } });
        // Output and error streams are read separately, so their order is not fixed; sorting makes
        // the check order-free.
        lines.Sort(StringComparer.Ordinal);
        Assert.Equal(new[] { "err", "out" }, lines);

        // Start throws at once, so the call itself throws rather than a faulted task.
        Exception ex = Record.Exception(() => { CommandLine.RunProcessAsync(new Process(), Path.Combine(this.work, "none"), ProcessPriorityClass.Idle, Console.WriteLine); });
        // The start failure is expected to be wrapped, with the original error kept as
        // InnerException.
        Assert.NotNull(Assert.IsType<InvalidOperationException>(ex).InnerException);

        // The quoted program keeps its space, and the separating spaces are dropped, leaving "x y"
        // as the arguments.
        CommandLine.ParseCommandLine("\"/a b/c\"  x y", out string program, out string args);
        Assert.Equal(new[] { "/a b/c", "x y" }, new[] { program, args });
        CommandLine.ParseCommandLine("p  x   y z", out program, out args);
        // The runs of two and three spaces are each expected to become one copy of the text for
        // 1693976741 between the words.
        Assert.Equal(new[] { "p", "x" + S(1693976741) + "y" + S(1693976741) + "z" }, new[] { program, args });

        // The expected result treats the parts as joined by a space and split at '?', with empty
        // pieces dropped: "a b??c?" gives "a b" and "c".
        Assert.Equal(new[] { "a b", "c" }, CommandLine.SplitArguments(new[] { "a", "b??c?" }, '?'));
    }

    [Fact]
    public async Task ReadLinesSkipsBlankLinesInOrder()
    {
        var lines = new List<string>();
        // Both "\n" and "\r\n" end a line, the empty line is skipped, and the final "c" counts
        // even without a line end.
        await new StringReader("a\n\nb\r\nc").ReadLinesAsync(lines.Add);
        Assert.Equal(new[] { "a", "b", "c" }, lines);
    }

    [Fact]
    public async Task FileCallsWorkOffThread()
    {
        string a = Path.Combine(this.work, "a.txt");
        string b = Path.Combine(this.work, "sub", "b.txt");
        File.WriteAllText(a, "abc");
        await a.CopyFileAsync(b);
        // The copy holds the three bytes of "abc".
        Assert.Equal(3, (await b.GetFileInfoAsync()).Length);
        // Listing is not recursive: b.txt inside sub is absent, and sub appears as an entry.
        Assert.Equal(new[] { a, Path.Combine(this.work, "sub") }, Sorted(await this.work.ListEntriesAsync()));
        Assert.True(await this.work.ExistsAsync());
        // The folder exists but is not a file.
        Assert.False(await this.work.HasFileAsync());
        Assert.True(await b.HasFileAsync());
        await b.DeleteAsync();
        // Deleting a file that is already gone is expected to succeed quietly.
        await b.DeleteAsync();
        Assert.False(await b.ExistsAsync());
        // b is gone by now, so listing it as a folder fails with DirectoryNotFoundException.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => b.ListEntriesAsync());
        // File.Copy without overwrite refuses an existing destination, here the source itself.
        await Assert.ThrowsAsync<IOException>(() => a.CopyFileAsync(a));
    }

    [Fact]
    public async Task ScanFilesWalksTheTreeThroughTheFilter()
    {
        File.WriteAllText(Path.Combine(this.work, "a.txt"), "");
        File.WriteAllText(Path.Combine(this.work, "sub", "b.log"), "");
        File.WriteAllText(Path.Combine(this.work, "sub", "c.txt"), "");
        // Filter keys are extensions without the dot; the values are not used by this check.
        var filter = new SortedDictionary<string, int> { { "txt", 0 } };
        // The scan goes down into sub, and the filter drops b.log.
        Assert.Equal(new[] { "a.txt", "c.txt" }, await Scan(this.work, filter, CancellationToken.None));
        Assert.Equal(new[] { "a.txt", "b.log", "c.txt" }, await Scan(this.work, null, CancellationToken.None));
        // A missing root yields no names rather than an error.
        Assert.Empty(await Scan(Path.Combine(this.work, "missing"), null, CancellationToken.None));
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Scan(this.work, null, new CancellationToken(true)));
    }

    private static async Task<string[]> Scan(string root, SortedDictionary<string, int> filter, CancellationToken token)
    {
        var names = new List<string>();
        // The list goes in as the state argument, so the callback casts it instead of capturing
        // it.
        await root.ScanFilesAsync((info, state) => ((List<string>)state).Add(info.Name), names, filter, token);
        return Sorted(names.ToArray());
    }

    private static string[] Sorted(string[] items)
    {
        Array.Sort(items, StringComparer.Ordinal);
        return items;
    }

    [Fact]
    public async Task ReadShortPathGivesThePathOrIOException()
    {
        string file = Path.Combine(this.work, "long name.txt");
        File.WriteAllText(file, "");
        Assert.Equal(file, await file.ReadShortPath());
        await Assert.ThrowsAsync<IOException>(() => Path.Combine(this.work, "missing").ReadShortPath());
    }

    [Fact]
    public void PathHelpers()
    {
        // Expected paths use this text wherever the helper itself puts in the separator.
        string dot = S(1693976765);
        Assert.Equal("/d/x_a.txt", "/d/a.txt".CombinePathWithSuffix("x_"));
        Assert.Equal("/d/a_1" + dot + "txt", "/d/a.txt".AddSuffixBeforeExtension("_1"));
        Assert.Equal("/d/a_1", "/d/a".AddSuffixBeforeExtension("_1"));
        // The only dot is in the folder name, so the split falls there: "/v1" and "2/readme".
        Assert.Equal("/v1", "/v1.2/readme".GetPathWithoutExtension());
        Assert.Equal("2/readme", "/v1.2/readme".GetExtension());
        Assert.Equal(string.Empty, "/d/a".GetExtension());
        Assert.Equal("a.txt", "/d/a.txt".GetFileName());
        Assert.Equal("/d", "/d/a.txt".GetDirectoryName());
        Assert.Equal("/d/a" + dot + "md", "/d/a.txt".ChangeExtension("md"));
        Assert.Equal("/d/a", "/d".CombinePath("a"));
    }

    [Fact]
    public void StringHelpers()
    {
        // Pieces alternate between text and whitespace runs, starting with an empty piece when the
        // input starts with text; the tab-and-space run is expected as two spaces.
        Assert.Equal(new[] { "", "ab", "  ", "c" }, "ab\t c".SplitWhitespace());
        Assert.Equal(new[] { " ", "a", " " }, " a ".SplitWhitespace());
        Assert.Equal("cd", "abcd".SkipChars(2));
        Assert.Equal(3u, "a.b".CountMatches("."));
        Assert.Equal(2u, "a.b.".CountChar('.'));
        // The set's keys come out sorted and without repeats.
        Assert.Equal(new[] { 'a', 'b', 'n' }, "banana".ToCharSet().Keys);
        Assert.Equal("aaa", "banana".FilterChars("a".ToCharSet()));
        "a.b.c".SplitLast('.', out string former, out string latter);
        Assert.Equal(new[] { "a.b", "c" }, new[] { former, latter });
        "abc".SplitLast('.', out former, out latter);
        // With no separator, the whole string goes to the first part and the second is empty.
        Assert.Equal(new[] { "abc", "" }, new[] { former, latter });
        Assert.Equal("a, b", StringExtensions.JoinWith(new[] { "a", "b" }, ", "));
        Assert.Equal(string.Empty, StringExtensions.JoinWith(new string[0], ", "));
        // The encoding's name is a hidden string, and the stand-in's text names no encoding.
        Assert.Throws<ArgumentException>(() => "a".RoundTripEncoding());
        Assert.Equal(new[] { "a", "b" }, " a ,, b , ".SplitTrimmed(new[] { ',' }));
        Assert.Equal(new[] { "abc", "def", "g" }, "abcdefg".ChunkString(3));
        Assert.Empty(string.Empty.ChunkString(3));
        // Characters outside the category split the string; with None, the gap between the commas
        // gives an empty piece.
        Assert.Equal(new[] { "ab", "", "c" }, "ab,,c".SplitByCategory(UnicodeCategory.LowercaseLetter, StringSplitOptions.None));
        Assert.Equal(new[] { "ab", "c" }, "ab,,c,".SplitByCategory(UnicodeCategory.LowercaseLetter, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task ThreadPoolHelpersHandBackResultsAndErrors()
    {
        Assert.Equal(1, await ThreadPoolTasks.RunTaskOnThreadPool(() => Task.FromResult(1)));
        Assert.Equal(2, await ThreadPoolTasks.RunFuncArgOnThreadPool(x => Task.FromResult(x + 1), 1));
        Assert.Equal(3, await ThreadPoolTasks.RunFuncOnThreadPool(() => 3));
        Assert.Equal(4, await ThreadPoolTasks.RunTask(() => Task.FromResult(4)));
        int sum = 0;
        await ThreadPoolTasks.RunActionWithArgOnThreadPool(x => sum += x, 1);
        await ThreadPoolTasks.RunActionArgsOnThreadPool((x, y) => sum += x + y, 2, 3);
        await ThreadPoolTasks.RunActionOnThreadPool(() => sum += 4);
        await ThreadPoolTasks.RunAction(() => sum += 5);
        await ThreadPoolTasks.RunTask(() => Task.Run(() => sum += 6));
        await ThreadPoolTasks.RunTaskOnThreadPool(() => Task.Run(() => sum += 7));
        // 1 + (2 + 3) + 4 + 5 + 6 + 7 = 28, so every runner ran its delegate exactly once before
        // its task finished.
        Assert.Equal(28, sum);

        // Each error is expected as the bare FormatException, not wrapped, including this lambda
        // that throws before it returns a task.
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunTaskOnThreadPool(() => throw new FormatException()));
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunTaskOnThreadPool<int>(() => Task.FromException<int>(new FormatException())));
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunFuncArgOnThreadPool<int, int>(x => throw new FormatException(), 1));
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunFuncOnThreadPool<int>(() => throw new FormatException()));
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunActionWithArgOnThreadPool<int>(x => throw new FormatException(), 1));
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunActionArgsOnThreadPool<int, int>((x, y) => throw new FormatException(), 1, 2));
        await Assert.ThrowsAsync<FormatException>(() => ThreadPoolTasks.RunActionOnThreadPool(() => throw new FormatException()));

        await ThreadPoolTasks.YieldAwaiter;
        Assert.True(Thread.CurrentThread.IsThreadPoolThread);
        // A dedicated thread is not a pool thread, so the check inside AwaitContinuation shows the
        // awaiter moved the continuation to the pool.
        var thread = new Thread(() => AwaitContinuation().Wait());
        thread.Start();
        thread.Join();
        Assert.False(ThreadPoolTasks.IsThreadPoolLow());
    }

    private static async Task AwaitContinuation()
    {
        await ThreadPoolTasks.ContinuationAwaiter;
        Assert.True(Thread.CurrentThread.IsThreadPoolThread);
    }

    private sealed class Item : ICloneable<Item>, IComparable<Item>
    {
        public int Value;

        /// <summary>
        /// Integer halving: 2, 3 and 4 clone to 1, 1 and 2.
        /// </summary>
        public Item Clone(object state) => new Item { Value = this.Value / 2 };

        public int CompareTo(Item other) => this.Value.CompareTo(other.Value);
    }

    [Fact]
    public void OrderedSetAndCloneAll()
    {
        // The repeated 3 is ignored and the keys stay sorted.
        var set = new OrderedSet<int> { 3 };
        set.AddAll(new[] { 1, 3, 2 });
        Assert.Equal(new[] { 1, 2, 3 }, set.Keys);
        Assert.True(set.Contains(2));
        Assert.False(set.Contains(4));
        var array = new int[4];
        // Copying starts at index 1, so slot 0 keeps its 0.
        set.CopyTo(array, 1);
        Assert.Equal(new[] { 0, 1, 2, 3 }, array);
        var other = new OrderedSet<int> { 9 };
        other.ReplaceWith(set);
        Assert.Equal(new[] { 1, 2, 3 }, other.Keys);
        // Replacing a set with itself is expected to leave it empty.
        other.ReplaceWith(other);
        Assert.Empty(other);

        var items = new OrderedSet<Item> { new Item { Value = 2 }, new Item { Value = 3 }, new Item { Value = 4 } };
        var clones = ItemCloner.CloneAll(items);
        // Halving gives 1, 1 and 2; the expected 1, 2 shows that clones comparing equal are kept
        // once.
        Assert.Equal(new[] { 1, 2 }, System.Linq.Enumerable.Select<Item, int>(clones, item => item.Value));
    }
}
