/*
 * Caches transactions keyed by TradeNumber and saves them to an XML file in the folder passed to
 * Load and Save; the file is named after the collection contract. CachedTransactionInfo stores its
 * ids as text along with an optional date. CachedTransactions holds the entries in a
 * TransactionsCache and exposes them through IFastDataStorageCallback. Save writes only when the
 * modified flag is set and backs up the previous file first. Load replaces the in-memory cache
 * with the file's contents, or with an empty cache when no file exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SqlTypes;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

using BraneTro.Utils;
using BraneTro.Utils.Cache;

namespace BraneTro.DataSource.Entity
{
	[DataContract(IsReference = true)]
	[Table("CachedTransactionInfoes")]
	public class CachedTransactionInfo : ITypeWithId<TradeNumber>
	{
		#region ITypeWithId<TradeNumber> Members

		[NotMapped]
		public TradeNumber Id { get; set; }

		#endregion

		#region Key

		[Key]
		[DatabaseGenerated(DatabaseGeneratedOption.None)]
		[DataMember]
		[MaxLength(64)]
		public virtual string IdStore
		{
			get
			{
				return Id.ToString();
			}
			set
			{
				Id = new TradeNumber(value, true);
			}
		}

		#endregion

		#region OrderId

		[NotMapped]
		public TradeNumber OrderId { get; set; }

		[DataMember]
		public string OrderIdStore
		{
			get
			{
				return OrderId.ToString();
			}
			set
			{
				OrderId = new TradeNumber(value, true);
			}
		}

		#endregion

		[DataMember]
		public CachedCommentInfo Info { get; set; }

		/// <summary>
		/// Null means no date; the setter accepts null or any date within the SqlDateTime range.
		/// </summary>
		private DateTime? m_date;

		[DataMember]
		public DateTime? Date
		{
			get
			{
				return m_date;
			}
			set
			{
				Contract.Assert(value == null || value >= (DateTime)SqlDateTime.MinValue && value <= (DateTime)SqlDateTime.MaxValue);
				m_date = value;
			}
		}

		public CachedTransactionInfo()
		{
			Info = new CachedCommentInfo();
		}
	}

	[CollectionDataContract(Name = "Transactions", ItemName = "Transaction", KeyName = "Id", ValueName = "Transaction")]
	public class TransactionsCache : SortedDictionary<TradeNumber, CachedTransactionInfo>
	{
	}

	public class CachedTransactions : DataCacheValues<TradeNumber, CachedTransactionInfo, TransactionsCache>, IFastDataStorageCallback<CachedTransactionInfo, TradeNumber>, IAlwaysUseBeginUpdate
	{
		private readonly ICacheDataProvider m_dataProvider;
		/// <summary>
		/// The factory builds new entries by setting IdStore, which parses the id text back into
		/// Id.
		/// </summary>
		public CachedTransactions(ICacheDataProvider dataProvider)
			: base(id => new CachedTransactionInfo { IdStore = id.ToString() })
		{
			m_dataProvider = dataProvider;
		}

		public IEnumerable<CachedTransactionInfo> GetAll()
		{
			return Cache.Values;
		}

		/// <summary>
		/// Returns the removed entry, or null when the key is absent.
		/// </summary>
		CachedTransactionInfo IFastDataStorageCallback<CachedTransactionInfo, TradeNumber>.Remove(TradeNumber key)
		{
			CachedTransactionInfo tti;
			if (Cache.TryGetValue(key, out tti))
			{
				Cache.Remove(key);
			}
			return tti;
		}

		/// <summary>
		/// The file name comes from the CollectionDataContract Name, so that attribute must stay on
		/// TransactionsCache. m_interimCache must already be non-null, because its type is read
		/// first. Both branches clear the modified flag under m_locker, so nothing is written back
		/// until a change sets it again.
		/// </summary>
		public override void Load(string cachePath)
		{
			Type type = m_interimCache.GetType();
			CollectionDataContractAttribute attr = (CollectionDataContractAttribute)Attribute.GetCustomAttribute(type, typeof(CollectionDataContractAttribute));
			System.Diagnostics.Debug.Assert(attr != null);
			var path = Path.Combine(cachePath, attr.Name + ".xml");
			if (m_dataProvider.IsCacheExist(path))
			{
				var cacheReader = new DataContractSerializer(type);
				var stream = m_dataProvider.GetReader(path);
				using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas()))
				{
					lock (m_locker)
					{
						m_interimCache = (TransactionsCache)cacheReader.ReadObject(reader);
						m_bModified = false;
					}
				}
			}
			else
			{
				lock (m_locker)
				{
					m_interimCache = new TransactionsCache();
					m_bModified = false;
				}
			}
		}

		/// <summary>
		/// Copies the cache into a new TransactionsCache through ForEachToArray and serializes that
		/// copy rather than the live instance.
		/// </summary>
		public override void Save(string cachePath)
		{
			if (m_bModified)
			{
				var interimCache = m_interimCache;
				var newCache = new TransactionsCache();
				interimCache.ForEachToArray(pair => newCache.Add(pair.Key, pair.Value));
				interimCache = newCache;

				Type type = interimCache.GetType();
				CollectionDataContractAttribute attr = (CollectionDataContractAttribute)Attribute.GetCustomAttribute(type, typeof(CollectionDataContractAttribute));
				System.Diagnostics.Debug.Assert(attr != null);
				var path = Path.Combine(cachePath, attr.Name + ".xml");
				try
				{
					// The previous file is backed up before the writer opens the path.
					m_dataProvider.CreateBackup(path);
					using (var stream = m_dataProvider.GetWriter(path))
					using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.UTF8))
					{
						var cacheWriter = new DataContractSerializer(type);
						lock (m_locker)
						{
							cacheWriter.WriteObject(writer, interimCache);
							m_bModified = false;
						}
					}
				}
				catch (IOException)
				{
					MoveFile(path, ".bak0");
					for (var i = 0; i < 5; i++)
					{
						MoveFile(path, ".bak" + (i + 1), ".bak" + i);
					}
					throw;
				}
			}
		}
	}
}
