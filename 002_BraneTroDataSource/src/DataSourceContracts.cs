/*
 * Contracts that link a data source to its saved caches, licence checking and preloaded trade
 * data. IDataSourceCacheFactory returns an IDataSourceCache for a data source name and path. That
 * cache exposes orders, trades and transactions through IFastDataStorageCallback, and its Save
 * stores them.
 */
using System;
using System.Collections.Generic;

namespace BraneTro.DataSource
{
	public interface IDataSourceCache
	{
		IFastDataStorageCallback<Entity.CachedOrderInfo, TradeNumber> OrdersCache { get; }
		IFastDataStorageCallback<Entity.CachedTradeInfo, TradeNumber> TradesCache { get; }
		IFastDataStorageCallback<Entity.CachedTransactionInfo, TradeNumber> TransactionsCache { get; }

		void Save();
	}

	public interface IDataSourceCacheFactory
	{
		IDataSourceCache GetDataSourceCache(string dsName, string path);
	}

	public interface ILicenseChecker
	{
		void Update(string key);
		LicenseState GetState();
		DateTime ExpiredDate { get; }
	}

	public interface ILicenseCheckerWithSize : ILicenseChecker
	{
		double MaxSize { get; }
		string LimitCurrency { get; }
	}

	public interface ITradeInfoCache
	{
		List<TradeInfo> Preload(string securityId, DateTime date, bool checkSize, bool verbose, Security security);
		List<TradeInfo> LoadValuesForDate(string securityId, DateTime date);
		void MarkAsModified();
	}

	/// <summary>
	/// BeginUpdate hands out the item for a key, EndUpdate takes the key and the item back, and
	/// Remove returns the removed item.
	/// </summary>
	public interface IFastDataStorageCallback<T, in TKey>
	{
		IEnumerable<T> GetAll();
		int Count { get; }
		T BeginUpdate(TKey key);
		void EndUpdate(TKey key, T ti);
		T Remove(TKey key);
	}

	public interface ITypeWithId<TKey>
	{
		TKey Id { get; set; }
	}
}
