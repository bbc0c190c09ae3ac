/*
 * Gathers string extension helpers for file-system work and text processing. Each async
 * file-system helper stores its arguments in a small private capture object and runs that object's
 * method on the thread pool through ThreadPoolTasks. It then wraps the task with
 * AwaitExtensions.WithTimeout, passing 9300 and an exception type. ScanFilesAsync builds on
 * DirectoryListing and GetFileInfoAsync to walk a tree and report files through a callback. The
 * remaining methods are synchronous path and text transforms, several of which split at the last
 * dot or use separators read from ResourceStrings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static partial class StringExtensions
{
    [System.Runtime.InteropServices.DllImport(@"kernel32.dll", EntryPoint = "GetShortPathNameW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern UInt32 GetShortPathName(string longPath, System.Text.StringBuilder shortPath, UInt32 bufferLength);

    /// <summary>
    /// Calls the Win32 function twice: first with no buffer to learn the needed length, then with a
    /// buffer of that capacity to receive the short form. If the path cannot be converted, the
    /// first call returns 0 and nothing is written, so the empty result raises IOException.
    /// </summary>
    public static async Task<string> ReadShortPath(this string path)
    {
        await ThreadPoolTasks.YieldAwaiter;
        uint length = GetShortPathName(path, null, 0);
        System.Text.StringBuilder shortPath = new System.Text.StringBuilder((int)length);
        GetShortPathName(path, shortPath, length);
        if (shortPath.Length <= 0) throw new IOException();
        return shortPath.ToString();
    }

    /// <summary>
    /// The capture object carries source and destination into the copy delegate that runs on the
    /// pool.
    /// </summary>
    public static Task CopyFileAsync(this string source, string destination)
    {
        CopyCapture capture = new CopyCapture();
        capture.Source = source;
        capture.Destination = destination;
        return AwaitExtensions.WithTimeout<IOException>(ThreadPoolTasks.RunActionOnThreadPool(new Action(capture.Copy)), 9300);
    }

    public static Task DeleteAsync(this string fullPath)
    {
        DeleteCapture capture = new DeleteCapture();
        capture.FilePath = fullPath;
        return AwaitExtensions.WithTimeout<IOException>(ThreadPoolTasks.RunActionOnThreadPool(new Action(capture.Delete)), 9300);
    }

    public static Task<string[]> ListEntriesAsync(this string folderFull)
    {
        StringsCapture capture = new StringsCapture();
        capture.FilePath = folderFull;
        return AwaitExtensions.WithTimeout<string[], IOException>(ThreadPoolTasks.RunFuncOnThreadPool<string[]>(new Func<string[]>(capture.ListEntries)), 9300);
    }

    public static Task<bool> ExistsAsync(this string fullPath)
    {
        BoolCapture capture = new BoolCapture();
        capture.FilePath = fullPath;
        return AwaitExtensions.WithTimeout<bool, IOException>(ThreadPoolTasks.RunFuncOnThreadPool<bool>(new Func<bool>(capture.Exists)), 9300);
    }

    public static Task<bool> HasFileAsync(this string fullPath)
    {
        ExistsCapture capture = new ExistsCapture();
        capture.FilePath = fullPath;
        return AwaitExtensions.WithTimeout<bool, IOException>(ThreadPoolTasks.RunFuncOnThreadPool<bool>(new Func<bool>(capture.HasFile)), 9300);
    }

    /// <summary>
    /// Walks path depth-first, one entry at a time. Each path is first listed as a folder; only
    /// an IOException from that listing makes it be handled as a file. Cancellation is checked
    /// before each step and surfaces as OperationCanceledException.
    /// </summary>
    public static async Task ScanFilesAsync<T>(this string path, Action<FileInfo, object> callback, object callbackState, SortedDictionary<string, T> filter, CancellationToken token)
    {
        // The listing object carries the path and token into ListEntries on the pool and receives
        // the entries back.
        DirectoryListing<T> listing = new DirectoryListing<T>();
        listing.Token = token;
        listing.Directory = path;
        listing.Entries = null;
        bool isFile = false;
        try
        {
            // ListEntries turns missing, inaccessible and too-long paths into ArgumentException,
            // and those paths are skipped quietly. DirectoryNotFoundException and
            // PathTooLongException are themselves IOExceptions, so without that wrapping they
            // would be tried as files. Any other IOException means the path is handled as a file.
            await AwaitExtensions.WithoutContext(AwaitExtensions.WithTimeout<ArgumentException>(ThreadPoolTasks.RunActionOnThreadPool(new Action(listing.ListEntries)), 9300));
        }
        catch (ArgumentException)
        {
            return;
        }
        catch (IOException)
        {
            isFile = true;
        }
        if (isFile)
        {
            listing.Token.ThrowIfCancellationRequested();
            // The filter is keyed by extension without its dot, as GetExtension returns it, so
            // "a\b.txt" is looked up as "txt". A null filter lets every file through.
            if (filter != null && !filter.ContainsKey(GetExtension(listing.Directory)))
            {
                return;
            }
            // An IOException while reading the file's details skips that file without calling
            // back.
            try
            {
                FileInfo fileInfo = await AwaitExtensions.WithoutContext<FileInfo>(GetFileInfoAsync(listing.Directory));
                listing.Token.ThrowIfCancellationRequested();
                callback(fileInfo, callbackState);
            }
            catch (IOException)
            {
            }
            return;
        }
        // Entries are scanned one after another, and each subtree finishes before the next begins.
        // Every entry uses the same callback, state, filter and token.
        foreach (string entry in listing.Entries)
        {
            listing.Token.ThrowIfCancellationRequested();
            await AwaitExtensions.WithoutContext(ScanFilesAsync<T>(entry, callback, callbackState, filter, listing.Token));
        }
    }

    public static Task<FileInfo> GetFileInfoAsync(this string @fullPath)
    {
        FileInfoCapture capture = new FileInfoCapture();
        capture.FilePath = fullPath;
        return AwaitExtensions.WithTimeout<FileInfo, IOException>(ThreadPoolTasks.RunFuncOnThreadPool<FileInfo>(new Func<FileInfo>(capture.GetFileInfo)), 9300);
    }

    /// <summary>
    /// The text is placed in front of the file name: "C:\d\f.txt" with "x_" gives "C:\d\x_f.txt".
    /// For a root path, Path.GetDirectoryName returns null and Path.Combine throws.
    /// </summary>
    public static string CombinePathWithSuffix(this string @fullPath, string prefix)
    {
        return Path.Combine(GetDirectoryName(fullPath), prefix + GetFileName(fullPath));
    }

    /// <summary>
    /// "f.txt" with "_1" gives "f_1", then the ResourceStrings separator, then "txt". A path with
    /// no dot just gets the text appended.
    /// </summary>
    public static string AddSuffixBeforeExtension(this string @fullPath, string insertBeforeExtension)
    {
        string name = GetPathWithoutExtension(fullPath) + insertBeforeExtension;
        string extension = GetExtension(fullPath);
        if (extension.Length > 0)
        {
            return name + ResourceStrings.GetString(1693976765) + extension;
        }
        return name;
    }

    /// <summary>
    /// This and GetExtension split at the last dot anywhere in the string, so "x.tar.gz" gives
    /// "x.tar" and "gz". With no dot, the whole string is the stem and the extension is empty.
    /// </summary>
    public static string GetPathWithoutExtension(this string @fullPath)
    {
        int dotIndex = @fullPath.LastIndexOf('.');
        return (dotIndex < 0) ? @fullPath : @fullPath.Substring(0, dotIndex);
    }

    public static string GetExtension(this string @fullPath)
    {
        int dotIndex = @fullPath.LastIndexOf('.');
        return (dotIndex < 0) ? string.Empty : @fullPath.Substring(dotIndex + 1);
    }

    public static string GetFileName(this string path) => Path.GetFileName(path);
    public static string GetDirectoryName(this string path) => Path.GetDirectoryName(path);
    public static string ChangeExtension(this string name, string extension)
    {
        // The separator is added even when extension is empty.
        return GetPathWithoutExtension(name) + ResourceStrings.GetString(1693976765) + extension;
    }
    public static string CombinePath(this string folderPath, string relativePath) => Path.Combine(folderPath, relativePath);

    /// <summary>
    /// Returns whitespace runs and words in turn, and for non-empty text the list starts with a
    /// whitespace entry, which is empty when the text begins with a word. Each whitespace character
    /// becomes one space. "ab\t c" gives "", "ab", two spaces, "c", and empty text gives an empty
    /// list.
    /// </summary>
    public static List<string> SplitWhitespace(this string @text)
    {
        List<string> list = new List<string>();
        StringBuilder builder = new StringBuilder();
        int index = 0;
        while (true)
        {
            if (index >= text.Length)
            {
                return list;
            }
            if (char.IsWhiteSpace(text, index))
            {
                builder.Clear();
                do
                {
                    builder.Append(' ');
                    index++;
                }
                while (index < text.Length && char.IsWhiteSpace(text, index));
                list.Add(builder.ToString());
            }
            else
            {
                list.Add(string.Empty);
            }
            if (index >= text.Length)
            {
                return list;
            }
            builder.Clear();
            do
            {
                builder.Append(text[index]);
                index++;
            }
            while (index < text.Length && !char.IsWhiteSpace(text, index));
            list.Add(builder.ToString());
        }
    }

    /// <summary>
    /// count must be between 0 and the length, or Substring throws.
    /// </summary>
    public static string SkipChars(this string @s, int count) => s.Substring(count, s.Length - count);

    /// <summary>
    /// target is a regular-expression pattern, not literal text, so "a.b" also counts "axb".
    /// Matches are counted without overlap.
    /// </summary>
    public static uint CountMatches(this string @s, string target) => (uint)Regex.Matches(s, target).Count;

    public static uint CountChar(this string @s, char target)
    {
        uint count = 0;
        int index = 0;
        while (index < s.Length)
        {
            if (s[index] == target)
            {
                count += 1;
            }
            index++;
        }
        return count;
    }

    /// <summary>
    /// Writing through the indexer keeps one entry per distinct character, ordered by the set's
    /// comparer rather than by position in s.
    /// </summary>
    public static OrderedSet<char> ToCharSet(this string @s)
    {
        OrderedSet<char> set = new OrderedSet<char>();
        foreach (char ch in s)
        {
            set[ch] = false;
        }
        return set;
    }

    /// <summary>
    /// Keeps the original order and repeats: "banana" with the set {a, n} gives "anana".
    /// </summary>
    public static string FilterChars(this string @s, OrderedSet<char> set)
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (char ch in s)
        {
            if (set.ContainsKey(ch))
            {
                stringBuilder.Append(ch);
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Splits around the last target, which is dropped: "a.b.c" with '.' gives "a.b" and "c".
    /// Without target, former is the whole string and latter is empty.
    /// </summary>
    public static void SplitLast(this string @s, char target, out string former, out string latter)
    {
        int index = s.LastIndexOf(target);
        if (index < 0)
        {
            former = s;
            latter = string.Empty;
            return;
        }
        former = s.Substring(0, index);
        latter = s.Substring(index + 1);
    }

    /// <summary>
    /// An empty sequence gives an empty string, and the separator appears only between items.
    /// </summary>
    public static string JoinWith(IEnumerable<string> strings, string separator)
    {
        IEnumerator<string> enumerator = strings.GetEnumerator();
        if (!enumerator.MoveNext()) return string.Empty;
        StringBuilder stringBuilder = new StringBuilder(enumerator.Current);
        while (enumerator.MoveNext())
        stringBuilder.Append(separator + enumerator.Current);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Encodes and then decodes with the encoding named by a ResourceStrings entry, so characters
    /// that encoding cannot represent come back as its fallback output. An unknown name makes
    /// GetEncoding throw.
    /// </summary>
    public static string RoundTripEncoding(this string text)
    {
        Encoding encoding = Encoding.GetEncoding(ResourceStrings.GetString(1693976709));
        byte[] bytes = encoding.GetBytes(text);
        return encoding.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Splitting " a, ,b " on ',' gives "a" and "b": pieces are trimmed, and those left empty are
    /// dropped.
    /// </summary>
    public static List<string> SplitTrimmed(this string strings, char[] separators)
    {
        List<string> list = new List<string>();
        foreach (string item in strings.Split(separators))
        {
            string trimmed = item.Trim();
            if (trimmed.Length > 0)
            {
                list.Add(trimmed);
            }
        }
        return list;
    }

    /// <summary>
    /// divideLength must be positive, or remaining never falls and the loop does not end. For
    /// "abcdefg" and 3, remaining goes 4, 1, -2, giving "abc", "def", and a last piece of 3 + -2 =
    /// 1 character, "g".
    /// </summary>
    public static List<string> ChunkString(this string @s, int divideLength)
    {
        int remaining = s.Length;
        int start = 0;
        List<string> list = new List<string>();
        while (remaining > 0)
        {
            remaining -= divideLength;
            list.Add(s.Substring(start, remaining < 0 ? divideLength + remaining : divideLength));
            start += divideLength;
        }
        return list;
    }

    /// <summary>
    /// Collects runs of characters in category; any other character ends a run and is itself
    /// dropped. Unless options is exactly RemoveEmptyEntries, each such character emits the current
    /// run even when it is empty, and the final run is always added. With LowercaseLetter, "ab12"
    /// gives "ab", "", "", but only "ab" under RemoveEmptyEntries.
    /// </summary>
    public static List<string> SplitByCategory(this string @s, UnicodeCategory category, StringSplitOptions options)
    {
        List<string> list = new List<string>();
        StringBuilder builder = new StringBuilder();
        foreach (char ch in s)
        {
            if (char.GetUnicodeCategory(ch) == category)
            {
                builder.Append(ch);
            }
            else if (options != StringSplitOptions.RemoveEmptyEntries || builder.Length > 0)
            {
                list.Add(builder.ToString());
                builder.Clear();
            }
        }
        if (options == StringSplitOptions.RemoveEmptyEntries && builder.Length <= 0)
        {
            return list;
        }
        list.Add(builder.ToString());
        return list;
    }

    /// <summary>
    /// Hands the directory and token to ListEntries on the pool and keeps the resulting entries in
    /// Entries for ScanFilesAsync.
    /// </summary>
    private sealed class DirectoryListing<T>
    {
        public CancellationToken Token;
        public string[] Entries;
        public string Directory;

        internal void ListEntries()
        {
            // Cancellation here throws OperationCanceledException, which none of ScanFilesAsync's
            // catch clauses handle.
            this.Token.ThrowIfCancellationRequested();
            // Path errors are rethrown as ArgumentException with the cause as the inner exception,
            // which ScanFilesAsync reads as a path to skip.
            try
            {
                // A directory ending in one ResourceStrings value gets another ResourceStrings
                // value appended before listing.
                this.Entries = System.IO.Directory.GetFileSystemEntries(this.Directory.EndsWith(ResourceStrings.GetString(1693976749)) ? (this.Directory + ResourceStrings.GetString(1693976757)) : this.Directory);
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (UnauthorizedAccessException innerException)
            {
                throw new ArgumentException(string.Empty, innerException);
            }
            catch (DirectoryNotFoundException innerException2)
            {
                throw new ArgumentException(string.Empty, innerException2);
            }
            catch (PathTooLongException innerException3)
            {
                throw new ArgumentException(string.Empty, innerException3);
            }
        }
    }

    private sealed partial class FileInfoCapture
    {
        /// <summary>
        /// The FilePath fields in these capture classes carry the path argument into the delegate
        /// that each async helper runs on the pool.
        /// </summary>
        public string FilePath;
    }

    private sealed partial class CopyCapture
    {
        public string Source;
        public string Destination;
    }

    private sealed partial class DeleteCapture
    {
        public string FilePath;
    }

    private sealed partial class BoolCapture
    {
        public string FilePath;
    }

    private sealed partial class StringsCapture
    {
        public string FilePath;
    }

    private sealed partial class ExistsCapture
    {
        public string FilePath;
    }
}
