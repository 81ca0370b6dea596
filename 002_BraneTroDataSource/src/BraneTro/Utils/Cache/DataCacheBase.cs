/*
 * Generic keyed cache that keeps mutable interim values in a dictionary container, hands them out
 * for editing through BeginUpdate and EndUpdate, and saves the container as data-contract XML,
 * either gzip-compressed or plain. Derived classes decide what the read-side Cache view is and
 * what EndUpdate does. Reads go through Cache, while writes go to the interim container under
 * m_locker. m_bModified records whether an edit happened since the last load. Load replaces the
 * whole container, and the ValueUpdated event reports finished updates to listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

// ReSharper disable RedundantNameQualifier

namespace BraneTro.Utils.Cache
{
    using Microsoft.Extensions.Logging;
    using BraneTro.Logging;
    using Newtonsoft.Json;
    using System.IO.Compression;

    public abstract partial class DataCacheBase<TKey, TValue, TInterimValue, TContainer> :
        IDataCache<TKey, TValue, TInterimValue>
        where TValue : class
        where TInterimValue : class
        where TContainer : class, IDictionary<TKey, TInterimValue>, new()
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<DataCacheBase<TKey, TValue, TInterimValue, TContainer>>();
        private const string XmlGz = ".xml.gz";

        #region locked api

        /// <summary>
        /// Builds a new interim value for a key that is not cached yet; a null result means nothing
        /// is added.
        /// </summary>
        protected delegate TInterimValue InterimMaker(TKey key);

        protected readonly object m_locker = new object();

        protected TContainer m_interimCache = new TContainer();

        /// <summary>
        /// Set whenever BeginUpdate hands out an existing or newly made value, and cleared whenever
        /// a load replaces the container.
        /// </summary>
        protected bool m_bModified;

        private readonly InterimMaker m_interimMaker;

        protected DataCacheBase(InterimMaker maker)
        {
            m_interimMaker = maker;
        }

        /// <summary>
        /// Read-side view used by Find, ContainsKey, Count and enumeration; each derived class
        /// decides whether this is the interim container itself or a separate dictionary.
        /// </summary>
        protected abstract IDictionary<TKey, TValue> Cache { get; }

        /// <summary>
        /// Returns null for a missing key, because TryGetValue leaves the out value at its default.
        /// </summary>
        public TValue Find(TKey key)
        {
            Cache.TryGetValue(key, out var value);
            return value;
        }

        public bool ContainsKey(TKey key)
        {
            return Cache.ContainsKey(key);
        }

        /// <summary>
        /// Returns the existing interim value, or else makes one with the maker. The maker runs
        /// outside the lock, so building a value does not hold up other callers; when another
        /// caller has added the key meanwhile, its value is returned instead. Without a maker, or
        /// when the maker returns null, a missing key yields null and the modified flag stays as
        /// it was.
        /// </summary>
        public TInterimValue BeginUpdate(TKey key)
        {
            TInterimValue obj;
            lock (m_locker)
            {
                if (m_interimCache.TryGetValue(key, out obj))
                {
                    m_bModified = true;
                    return obj;
                }
            }
            if (m_interimMaker != null)
            {
                obj = m_interimMaker(key);
                if (obj != null)
                {
                    lock (m_locker)
                    {
                        if (!m_interimCache.TryAdd(key, obj))
                            obj = m_interimCache[key];
                        m_bModified = true;
                    }
                }
            }
            return obj;
        }

        public abstract void EndUpdate(TKey key, TInterimValue obj);

        #endregion

        #region IEnumerable

        public virtual void Clear()
        {
            lock (m_locker)
                m_interimCache.Clear();
        }

        public int Count => Cache.Count;

        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
        {
            if (Cache != null)
            {
                // ToList takes a snapshot, so the caller can keep enumerating while the dictionary
                // changes.
                foreach (var item in Cache.Values.ToList())
                    yield return item;
            }
            else yield return null;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<TValue>)this).GetEnumerator();
        }
        #endregion

        #region Load/Save

        /// <summary>
        /// The container type must carry CollectionDataContractAttribute, because its Name gives
        /// the file name. With Name "Securities", Load tries Securities.xml.gz first and then
        /// Securities.xml. If reading or parsing fails, the error is only logged and the current
        /// container stays as it was. If neither file exists, the container is reset to an empty,
        /// unmodified one.
        /// </summary>
        public virtual void Load(string cachePath)
        {
            var t = m_interimCache.GetType();
            var contract = (CollectionDataContractAttribute)Attribute.GetCustomAttribute(t, typeof(CollectionDataContractAttribute));
            Debug.Assert(contract != null);

            var gzip = true;
            var pathName = Path.Combine(cachePath, contract.Name + XmlGz);
            if (!File.Exists(pathName))
            {
                gzip = false;
                pathName = Path.Combine(cachePath, contract.Name + ".xml");
            }

            if (File.Exists(pathName))
            {
                try
                {
                    var dcs = new DataContractSerializer(t);

                    using (var fs = new FileStream(pathName, FileMode.Open))
                    {
                        if (gzip)
                        {
                            using (var gs = new GZipStream(fs, CompressionMode.Decompress))
                            {
                                using (var bs = new BufferedStream(gs, 8192))
                                {
                                    LoadXmlInternal(bs, dcs);
                                }
                            }
                        }
                        else
                        {
                            LoadXmlInternal(fs, dcs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggerManager.Warn(s_log, "Can't load '" + pathName + "'. " + ex.Message);
                }
            }
            else
            {
                lock (m_locker)
                {
                    m_interimCache = new TContainer();
                    m_bModified = false;
                }
            }
        }

        private void LoadXmlInternal(Stream fs, DataContractSerializer dcs)
        {
            // The deserialized container replaces the old one wholesale under the lock and counts
            // as unmodified.
            using (var x = XmlDictionaryReader.CreateTextReader(fs, new XmlDictionaryReaderQuotas()))
            {
                lock (m_locker)
                {
                    m_interimCache = (TContainer)dcs.ReadObject(x);
                    m_bModified = false;
                }
            }
        }

        /// <summary>
        /// Reads the whole stream as UTF-8 text and replaces the container with the Json.NET
        /// result.
        /// </summary>
        private void LoadJsonInternal(Stream fs)
        {
            using (var tr = new StreamReader(fs, Encoding.UTF8))
            {
                lock (m_locker)
                {
                    var data = tr.ReadToEnd();
                    m_interimCache = JsonConvert.DeserializeObject<TContainer>(data);
                    m_bModified = false;
                }
            }
        }

        /// <summary>
        /// Copies basePath+pref1 over basePath+pref2, deleting the old target first because CopyTo
        /// without overwrite throws if the target exists. With onlyIfNewDay, if both files were
        /// written on the same date, the target is left alone; if the dates differ, even by a
        /// whole year, the target is replaced. Nothing happens when the source file is missing.
        /// </summary>
        protected static void MoveFile(string basePath, string pref1, string pref2, bool onlyIfNewDay)
        {
            var file1 = new FileInfo(basePath + pref1);
            var file2 = new FileInfo(basePath + pref2);
            if (file1.Exists)
            {
                if (file2.Exists)
                {
                    if (onlyIfNewDay && file1.LastWriteTime.Date == file2.LastWriteTime.Date)
                    {
                        return;
                    }
                    file2.Delete();
                }
                file1.CopyTo(file2.FullName);
            }
        }

        public virtual void Save(string cachePath)
        {
            // Writes plain XML through the other Save overload.
            Save(cachePath, null);
        }

        public bool Exists(string cachePath)
        {
            var t = m_interimCache.GetType();
            var contract = (CollectionDataContractAttribute)Attribute.GetCustomAttribute(t, typeof(CollectionDataContractAttribute));
            Debug.Assert(contract != null);

            // Builds the paths the same way as Load and checks both the .xml.gz and .xml files.
            var pathName = Path.Combine(cachePath, contract.Name + ".xml");
            return File.Exists(pathName) || File.Exists(Path.Combine(cachePath, contract.Name + XmlGz));
        }
        #endregion

        #region Notifier

        public delegate void Notifier(TValue obj);

        public event Notifier ValueUpdated;

        protected void OnValueUpdated(TValue value)
        {
            ValueUpdated?.Invoke(value);
        }
        #endregion
    }
}
