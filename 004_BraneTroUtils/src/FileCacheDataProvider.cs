/*
 * Keeps cache data in files at caller-given paths and rotates up to six copies of each file beside
 * it. Callers test IsCacheExist, then read through GetReader. To write, they call CreateBackup and
 * then GetWriter; both first create missing folders through EnsurePathExist. CreateBackup keeps
 * the old contents only if it runs before GetWriter, which truncates the file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BraneTro.Utils
{
    /// <summary>
    /// The file cache data provider.
    /// </summary>
    public class FileCacheDataProvider : ICacheDataProvider
    {
        #region ICacheDataProvider Members

        /// <summary>
        /// The is cache exist.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool IsCacheExist(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// The get reader.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The System.IO.Stream.
        /// </returns>
        public Stream GetReader(string path)
        {
            // FileMode.Open throws FileNotFoundException for a missing file, so IsCacheExist comes
            // first. Opened for reading only, so other readers and read-only files are no obstacle.
            // The caller owns and must dispose the stream.
            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// The create backup.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        public void CreateBackup(string path)
        {
            EnsurePathExist(path);

            // The pre-decrement runs before each test, so the body sees 4, 3, 2, 1, 0 and the loop
            // stops at -1. Going oldest first means each slot is copied onward before it is
            // overwritten: .bak4 reaches .bak5 before .bak3 replaces .bak4.
            for (int index = 5; !((--index).CompareTo(0) < 0); )
            {
                // For index 2 to 4 a shift is skipped when both files were last written on the
                // same day. This lets .bak3 to .bak5 keep older snapshots, while .bak0 to .bak2
                // follow every call.
                MoveFile(path, ".bak" + index, ".bak" + (index + 1), (index >= 2));
            }
            // The current file always becomes .bak0, after the older copies have moved; it stays
            // in place for GetWriter to overwrite.
            MoveFile(path, "", ".bak0", false);
        }

        /// <summary>
        /// The get writer.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The System.IO.Stream.
        /// </returns>
        public Stream GetWriter(string path)
        {
            EnsurePathExist(path);

            // FileMode.Create truncates an existing file to zero length; the caller owns the
            // returned stream.
            return new FileStream(path, FileMode.Create);
        }

        #endregion

        /// <summary>
        /// The ensure path exist.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        private void EnsurePathExist(string path)
        {
            var fileInfo = new FileInfo(path);
            var directoryInfo = fileInfo.Directory;
            Debug.Assert(directoryInfo != null);
            Debug.Assert(directoryInfo.Parent != null);

            // Runs only when the file's own folder is missing and creates from the grandparent
            // inward, e.g. a, then a\b, then a\b\c for a\b\c\file; a folder right under a drive
            // root has no grandparent.
            if (!directoryInfo.Exists)
            {
                directoryInfo.Parent.Parent?.Create();
                directoryInfo.Parent.Create();
                directoryInfo.Create();
            }
        }

        /// <summary>
        /// The move file.
        /// </summary>
        /// <param name="basePath">
        /// The base path.
        /// </param>
        /// <param name="pref1">
        /// The pref_1.
        /// </param>
        /// <param name="pref2">
        /// The pref_2.
        /// </param>
        /// <param name="onlyIfNewDay">
        /// The only if new day.
        /// </param>
        protected static void MoveFile(string basePath, string pref1, string pref2, bool onlyIfNewDay)
        {
            var source = new FileInfo(basePath + pref1);
            var destination = new FileInfo(basePath + pref2);
            if (!source.Exists)
            {
                return;
            }

            if (destination.Exists)
            {
                // The dates of the two last-write times are compared. When they match and the
                // caller asked for it, the existing destination is kept.
                if (onlyIfNewDay && source.LastWriteTime.Date == destination.LastWriteTime.Date)
                {
                    return;
                }
                destination.Delete();
            }
            // The source is copied, not moved, so it stays until the rotation overwrites it. The
            // delete above is needed because CopyTo without overwrite throws when the destination
            // exists.
            source.CopyTo(destination.FullName);
        }
    }
}
