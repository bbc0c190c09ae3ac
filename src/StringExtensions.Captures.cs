using System;
using System.IO;

public static partial class StringExtensions
{
    private sealed partial class FileInfoCapture
    {
        internal FileInfo GetFileInfo()
        {
            return new FileInfo(this.FilePath);
        }
    }

    private sealed partial class CopyCapture
    {
        internal void Copy()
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
        internal void Delete()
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
        internal string[] ListEntries()
        {
            return Directory.GetFileSystemEntries(this.FilePath);
        }
    }

    private sealed partial class BoolCapture
    {
        internal bool Exists()
        {
            return File.Exists(this.FilePath) || Directory.Exists(this.FilePath);
        }
    }

    private sealed partial class ExistsCapture
    {
        internal bool HasFile()
        {
            return File.Exists(this.FilePath);
        }
    }
}
