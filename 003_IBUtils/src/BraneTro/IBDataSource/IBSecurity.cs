/*
 * Serializable cache entry for one instrument, keyed by an id built from the symbol, exchange and
 * currency. The entries are stored in a sorted dictionary.
 */
using IBApi;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BraneTro.Utils.Cache;

namespace BraneTro.IBDataSource
{
	[DataContract]
	class IBSecurity
	{
		[DataMember]
		public string Id;

		[DataMember]
		public Contract Contract;
		
		[DataMember]
		public byte Decimals;

		[DataMember]
		public double Tick;

		[DataMember]
		public int Multiplier;

		[DataMember]
		public string LongName;

		public string GetRealId()
		{
			return GetRealId(this.Contract);
		}

		public static string GetRealId(Contract contract)
		{
			// Uses LocalSymbol, else Symbol, and Exchange, else PrimaryExch. With no exchange the
			// key is the symbol alone. Otherwise a null currency joins as empty, so the key is
			// "ABC:NYSE:".
			var local = contract.LocalSymbol ?? contract.Symbol;
			var exch = contract.Exchange ?? contract.PrimaryExch;
			var cur = contract.Currency;
			if (string.IsNullOrEmpty(exch))
				return local;
			return string.Join(":", local, exch, cur);
		}
	}

	[CollectionDataContract(Name = "Actives", ItemName = "Active", KeyName = "key_code", ValueName = "active_value")]
	class IBSecCache : SortedDictionary<string, IBSecurity>
	{
	}

	/// <summary>
	/// The base constructor receives a factory that creates a new IBSecurity carrying the given id.
	/// </summary>
	class IBSecurities : DataCacheValues<string, IBSecurity, IBSecCache>
	{
		public IBSecurities()
			: base(id => new IBSecurity()
			{
				Id = id
			})
		{
		}
	}
}
