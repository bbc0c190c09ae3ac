using System;
using System.IO;

public static partial class StringExtensions
{
    private sealed partial class FileInfoCapture
    {
        internal FileInfo cq()
        {
            return new FileInfo(this.FilePath);
        }
    }

    private sealed partial class CopyCapture
    {
        internal void cx()
        {
            File.Copy(this.Source, this.Destination);
        }
    }

    private sealed partial class DeleteCapture
    {
        /// <summary>
        /// An absent file is no error. A path that cannot be deleted, such as a folder, is reported
        /// as IOException, which is what the callers handle.
        /// </summary>
        internal void dl()
        {
            try
            {
                File.Delete(this.FilePath);
            }
            catch (UnauthorizedAccessException innerException)
            {
                throw new IOException(string.Empty, innerException);
            }
        }
    }

    private sealed partial class StringsCapture
    {
        internal string[] dq()
        {
            return Directory.GetFileSystemEntries(this.FilePath);
        }
    }

    private sealed partial class BoolCapture
    {
        internal bool dn()
        {
            return File.Exists(this.FilePath) || Directory.Exists(this.FilePath);
        }
    }

    private sealed partial class ExistsCapture
    {
        internal bool ds()
        {
            return File.Exists(this.FilePath);
        }
    }
}
