/*
 * Writing side of DataCacheBase: saves the container as data-contract XML under the name of its
 * CollectionDataContract, plain (Name.xml) or gzip-compressed (Name.xml.gz), and removes the
 * file of the other form so that Load reads what was saved last.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace BraneTro.Utils.Cache
{
    public abstract partial class DataCacheBase<TKey, TValue, TInterimValue, TContainer>
    {
        /// <summary>
        /// compressed null or false writes plain XML, true writes gzip.
        /// </summary>
        public virtual void Save(string cachePath, bool? compressed)
        {
            var t = m_interimCache.GetType();
            var contract = (CollectionDataContractAttribute)Attribute.GetCustomAttribute(t, typeof(CollectionDataContractAttribute));
            var gzip = compressed == true;
            var pathName = Path.Combine(cachePath, contract.Name + (gzip ? XmlGz : ".xml"));
            Directory.CreateDirectory(cachePath);
            File.Delete(Path.Combine(cachePath, contract.Name + (gzip ? ".xml" : XmlGz)));

            using (var fs = new FileStream(pathName, FileMode.Create))
            using (var stream = gzip ? new GZipStream(fs, CompressionMode.Compress) : (Stream)fs)
            using (var writer = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8))
            {
                lock (m_locker)
                {
                    new DataContractSerializer(t).WriteObject(writer, m_interimCache);
                    m_bModified = false;
                }
            }
        }

        /// <summary>
        /// Puts basePath+pref1 back in place of basePath itself.
        /// </summary>
        protected static void MoveFile(string basePath, string pref1)
        {
            MoveFile(basePath, pref1, string.Empty, false);
        }

        protected static void MoveFile(string basePath, string pref1, string pref2)
        {
            MoveFile(basePath, pref1, pref2, false);
        }
    }
}
