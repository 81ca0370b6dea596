/*
 * Stores lists of IStorable items as gzip-compressed binary files in a cacheName folder inside the
 * root folder, with one file per prefix and extension, and reads them back. A file holds a version
 * number, an optional header flag with header data, an item count, and then the items, each
 * written by Store and read back by Restore. All loading overloads end in one that opens the file,
 * decompresses it if needed and hands the stream to LoadCachedInternal. One reader-writer lock per
 * instance lets loads run together while each save runs alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

using Microsoft.Extensions.Logging;

using BraneTro.Logging;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Сохранение и загрузка данных в бинарном формате на диск.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BinaryCache<T> where T : IStorable, new()
    {
        /// <summary>
        /// Buffer size in bytes for each BufferedStream layer used when reading and writing.
        /// </summary>
        private const int BufferSize = 16384;
        private readonly string m_folder;
        /// <summary>
        /// Loads take the read lock and saves take the write lock; with NoRecursion, a callback
        /// that takes this lock again on the same thread throws LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private static readonly ILogger s_log = LoggerManager.GetLogger<BinaryCache<T>>();

        /// <summary>
        /// Инициализирует новый экземпляр с заданными параметрами.
        /// </summary>
        /// <param name="rootFolder">Персональная папка провайдера.</param>
        /// <param name="cacheName"></param>
        public BinaryCache(string rootFolder, string cacheName)
        {
            m_folder = Path.Combine(rootFolder, cacheName);
        }

        /// <summary>
        /// Creates the root folder and then the cache folder, so opening the file for writing does
        /// not fail on a missing directory.
        /// </summary>
        private void MakeCacheDir(FileInfo f)
        {
            Debug.Assert(f.Directory != null);
            Debug.Assert(f.Directory.Parent != null);
            f.Directory.Parent.Create();
            f.Directory.Create();
        }

        /// <summary>
        /// For example, prefix Candles and extension ABC give Candles.ABC.bin.gz in the cache
        /// folder; only the prefix goes through MakeCorrectFileName.
        /// </summary>
        private static FileInfo GetFile(string folder, string prefix, string extension)
        {
            prefix = AppUtils.MakeCorrectFileName(prefix);
            var newPath = Path.Combine(folder, prefix + "." + extension + ".bin.gz");
            return new FileInfo(newPath);
        }

        /// <summary>
        /// Same name without .gz, for files stored uncompressed; only loading looks for this form,
        /// because saving always compresses.
        /// </summary>
        private static FileInfo GetFileOld(string folder, string prefix, string extension)
        {
            prefix = AppUtils.MakeCorrectFileName(prefix);
            var path = Path.Combine(folder, prefix + "." + extension + ".bin");
            return new FileInfo(path);
        }

        /// <summary>
        /// Загружает ранее сохраненные данные.
        /// Возвращает данные.
        /// </summary>
        /// <param name="prefix">Префикс файла ("Candles", "Ticks")</param>
        /// <param name="extension">Тикер инструмента</param>
        /// <param name="version"></param>
        public List<T> LoadCached(string prefix, string extension, int version)
        {
            // Passes no header loader, so the header flag is read only from files whose stored
            // version is at least 99999.
            return LoadCached(prefix, version: version, extension: extension, dlg: (stream, list, sVersion) =>
            {
                var ret = new T();
                ret.Restore(stream, sVersion);
                list.Add(ret);
            });
        }

        internal List<T> LoadCached(string prefix, string extension, RestoreDelegate dlg, int version = -1)
        {
            return LoadCached(prefix, extension, dlg, null, version);
        }

        /// <summary>
        /// Unlike the other overloads, minVersionWithHeader defaults to 9999 here.
        /// </summary>
        internal List<T> LoadCached(string prefix, string extension, Action<BinaryReader, int> headerLoader, int version, int minVersionWithHeader = 9999)
        {
            return LoadCached(prefix, version: version, dlg: (stream, list, sVersion) =>
            {
                var ret = new T();
                ret.Restore(stream, sVersion);
                list.Add(ret);
            }, headerLoader: headerLoader, minVersionWithHeader: minVersionWithHeader, extension: extension);
        }

        private List<T> LoadCached(string prefix, string extension, RestoreDelegate dlg, Action<BinaryReader, int> headerLoader, int version, int minVersionWithHeader = 99999)
        {
            // The .bin.gz file is tried first and the uncompressed .bin file second; if neither
            // exists, an empty list is returned before the lock is taken.
            var hasCompression = true;
            var file = GetFile(m_folder, prefix, extension);
            if (!file.Exists)
            {
                hasCompression = false;
                file = GetFileOld(m_folder, prefix, extension);
                if (!file.Exists)
                {
                    return new List<T>();
                }
            }

            return LoadCached(file, hasCompression, dlg, headerLoader, version, minVersionWithHeader);
        }

        /// <summary>
        /// Загружает ранее сохраненные данные.
        /// Возвращает данные.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="hasCompression"></param>
        /// <param name="headerLoader"></param>
        /// <param name="version"></param>
        /// <param name="minVersionWithHeader"></param>
        public List<T> LoadCached(FileInfo file, bool hasCompression, Action<BinaryReader, int> headerLoader, int version, int minVersionWithHeader = 99999)
        {
            return LoadCached(file, hasCompression, dlg: (stream, list, sVersion) =>
            {
                var ret = new T();
                ret.Restore(stream, sVersion);
                list.Add(ret);
            }, headerLoader: headerLoader, version: version, minVersionWithHeader: minVersionWithHeader);
        }

        /// <summary>
        /// Загружает ранее сохраненные данные.
        /// Возвращает данные.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="hasCompression"></param>
        /// <param name="headerLoader"></param>
        /// <param name="version"></param>
        /// <param name="minVersionWithHeader"></param>
        public List<T> LoadCached(FileInfo file, bool hasCompression, RestoreDelegate dlg, Action<BinaryReader, int> headerLoader, int version = -1,
                                  int minVersionWithHeader = 99999)
        {
            // Any exception while reading is logged and turns into an empty list, except in test
            // runs, where it is rethrown; a version or header mismatch instead comes back as null
            // from LoadCachedInternal.
            return m_lock.InvokeOnReadLock(() =>
            {
                try
                {
                    using (var stream = new BufferedStream(file.OpenRead(), BufferSize))
                    {
                        if (hasCompression)
                        {
                            using (var gsStream = new GZipStream(stream, CompressionMode.Decompress))
                            using (var unzippedStream = new BufferedStream(gsStream, BufferSize))
                            {
                                return LoadCachedInternal(dlg, headerLoader, version, unzippedStream, minVersionWithHeader);
                            }
                        }
                        return LoadCachedInternal(dlg, headerLoader, version, stream, minVersionWithHeader);
                    }
                }
                catch (Exception e)
                {
                    if (TestHistoryStorage.IsTesting)
                    {
                        throw;
                    }
                    LoggerManager.Error(s_log, "Failed to deserialize: '{0}'. Reason: {1}", file.Name, e.Message);
                    return new List<T>();
                }
            });
        }

        /// <summary>
        /// Returns null when the stored version is newer than the requested one, or when a header
        /// is present but no loader was given; otherwise it returns a list of exactly count items.
        /// </summary>
        private static List<T> LoadCachedInternal(RestoreDelegate dlg, Action<BinaryReader, int> headerLoader, int version, Stream fs, int minVersionWithHeader)
        {
            var stream = new BinaryReader(new BufferedStream(fs));

            var iVersion = -1;
            // A negative version means no version field is read, so iVersion stays -1; with the
            // usual minVersionWithHeader, no header flag is read either.
            if (version >= 0)
            {
                iVersion = stream.ReadInt32();
                if (iVersion > version) //т.к. для новых структур не будет подгружаться кеш
                {
                    return null;
                }
            }

            // The header flag exists only at stored versions of at least minVersionWithHeader. For
            // example, with 9999, a file at version 10000 is read as version, flag, header, count,
            // while a file at version 5 is read as version, count.
            if (iVersion >= minVersionWithHeader)
            {
                var hasHeader = stream.ReadBoolean();
                if (hasHeader)
                {
                    if (headerLoader == null)
                        return null;
                    headerLoader(stream, iVersion);
                }
            }

            var count = stream.ReadInt32();
            var retVal = new List<T>(count);

            // Calls dlg once per stored item and passes along the stored version, or -1 when none
            // was read.
            while (count-- > 0)
            {
                dlg(stream, retVal, iVersion);
            }

            return retVal;
        }

        /// <summary>
        /// Сохранение коллекции в файл.
        /// </summary>
        /// <param name="prefix">Префикс имя файл ("Candles", "Ticks")</param>
        ///<param name="extension">Тикер инструмента</param>
        ///<param name="data">Данные</param>
        ///<param name="version">Версия</param>
        ///<param name="secInfo">Заголовок (например, информация по бумаге)</param>
        ///<param name="minVersionWithHeader">Version from which readers expect the header flag</param>
        public void SaveCached(string prefix, string extension, IList<T> data, int version, IStorable secInfo = null, int minVersionWithHeader = 99999)
        {
            var f = GetFile(m_folder, prefix, extension);

            // Runs under the write lock, so no load on this instance reads the file while it is
            // being replaced; outside test runs, a failure is only logged and the method returns
            // normally.
            m_lock.InvokeOnWriteLock(() =>
            {
                try
                {
                    MakeCacheDir(f);
                    using (var fileStream = f.Open(FileMode.Create, FileAccess.Write))
                    {
                        using (var writeStream = new BufferedStream(fileStream, BufferSize))
                        using (var gsStream = new GZipStream(writeStream, CompressionLevel.Fastest))
                        using (var zippedStream = new BufferedStream(gsStream, BufferSize))
                        using (var stream = new BinaryWriter(zippedStream))
                        {
                            stream.Write(version);
                            // The flag is written when secInfo is given or when readers look for
                            // it at this version (from minVersionWithHeader on, as LoadCached).
                            if (secInfo != null || version >= minVersionWithHeader)
                                stream.Write(secInfo != null);
                            secInfo?.Store(stream);
                            stream.Write(data.Count);
                            data.ForEachToArray(obj => obj.Store(stream));

                            // Flushes from the writer outward, so each layer hands its buffered
                            // bytes to the next before that one flushes; the gzip stream completes
                            // its data when the streams are disposed.
                            stream.Flush();
                            zippedStream.Flush();
                            gsStream.Flush();
                            writeStream.Flush();
                            fileStream.Flush();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (TestHistoryStorage.IsTesting)
                    {
                        throw;
                    }
                    LoggerManager.Error(s_log, $"Failed to save cache '{f.Name}'. Reason: {e.Message}", e);
                }
            });
        }

        /// <summary>
        /// Reads one item from the reader into the list; sVersion is the version read from the
        /// file, or -1 when none was read.
        /// </summary>
        public delegate void RestoreDelegate(BinaryReader stream, List<T> list, int sVersion);
    }
}
