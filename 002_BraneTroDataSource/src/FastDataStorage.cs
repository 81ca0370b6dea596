using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BraneTro.Utils;
// ReSharper disable AccessToModifiedClosure
// ReSharper disable UnusedMemberInSuper.Global
// ReSharper disable UnusedMember.Global
// ReSharper disable CommentTypo
// ReSharper disable JoinDeclarationAndInitializer
// ReSharper disable UseDeconstruction
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable AccessToModifiedClosure
// ReSharper disable ClassNeverInstantiated.Global
// ReSharper disable UnusedMember.Local
// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable StringLiteralTypo
// ReSharper disable UnusedMember.Local
// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable RedundantAssignment
// ReSharper disable RedundantArgumentDefaultValue
// ReSharper disable RedundantArgumentDefaultValue

namespace BraneTro.DataSource
{
	/// <summary>
	/// Обеспечивает быстрый доступ к объектам по их идентификаторам.
	/// </summary>
	/// <typeparam name="T">Тип храняищихся объектов.</typeparam>
	/// <typeparam name="TKey">Тип идентификаторов данных объектов.</typeparam>
	public class FastDataStorage<T, TKey> where T : class, ITypeWithId<TKey>
	{
		/// <summary>
		/// Обеспечивает быстрый доступ к данным.
		/// </summary>
		/// <param name="callback">Обратный вызов.</param>
		public FastDataStorage(IFastDataStorageCallback<T, TKey> callback)
		{
			m_cache = callback;
		}

		/// <summary>
		/// Получить все.
		/// </summary>
		/// <returns>Все данные.</returns>
		public IEnumerable<T> GetAll()
		{
			lock (m_lock)
			{
				FillCache();
				return m_cache.GetAll();
			}
		}

		/// <summary>
		/// Всего объектов.
		/// </summary>
		public int Count
		{
			get
			{
				lock (m_lock)
				{
					FillCache();
					return m_cache.Count;
				}
			}
		}

		/// <summary>
		/// Удалить объект.
		/// </summary>
		/// <param name="key">Ключ объекта.</param>
		/// <returns>Объект.</returns>
		public virtual T Remove(TKey key)
		{
			lock (m_lock)
			{
				FillCache();
				var data = m_cache.Remove(key);
				m_byIdCache.Remove(key);
				return data;
			}
		}

		/// <summary>
		/// Есть ли объект.
		/// </summary>
		/// <param name="id">Ключ объекта.</param>
		/// <returns>true, если объект с указанным ключом есть в словаре.</returns>
		public virtual bool Has(TKey id)
		{
			lock (m_lock)
			{
				FillCache();
				return m_byIdCache.ContainsKey(id);
			}
		}

		/// <summary>
		/// Получить объект.
		/// </summary>
		/// <param name="id">Ключ объекта.</param>
		/// <returns>Объект с указанным ключом.</returns>
		public T Get(TKey id)
		{
			lock (m_lock)
			{
				FillCache();
				T ti = null;
				m_byIdCache.TryGetValue(id, out ti);
				return ti;
			}
		}

		/// <summary>
		/// Заполняет кэш объектакми.
		/// </summary>
		protected virtual void FillCache()
		{
			if (m_byIdCache != null)
				return;
			var all = m_cache.GetAll().ToArray();
			m_byIdCache = new Dictionary<TKey, T>(all.Length);
			all.ForEachToArray(AddToCache);
		}

		/// <summary>
		/// Начать обновление.
		/// </summary>
		/// <param name="key">Ключ объекта.</param>
		/// <returns>Объект.</returns>
		public virtual T BeginUpdate(TKey key)
		{
			lock (m_lock)
			{
				FillCache();
				T data = null;
				if (!(m_cache is IAlwaysUseBeginUpdate))
				{
					data = Get(key);
				}
                if (data == null)
                {
                    data = m_cache.BeginUpdate(key);
                    AddToCache(data);
                }
                return data;
			}
		}

		/// <summary>
		/// Закончить обновление.
		/// </summary>
		/// <param name="key">Ключ объекта.</param>
		/// <param name="obj">Обовляемый объект.</param>
		public virtual void EndUpdate(TKey key, T obj)
		{
			m_cache.EndUpdate(key, obj);
		}

		/// <summary>
		/// Добавить в кэш.
		/// </summary>
		/// <param name="ti">Объект для добавления в кэш.</param>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
		protected virtual void AddToCache(T ti)
		{
			m_byIdCache[ti.Id] = ti;
		}

		/// <summary>
		/// Синхронизация.
		/// </summary>
		protected readonly object m_lock = new object();

		/// <summary>
		/// Обратный вызов.
		/// </summary>
		protected readonly IFastDataStorageCallback<T,TKey> m_cache;

		/// <summary>
		/// Хранилище объектов.
		/// </summary>
		protected Dictionary<TKey, T> m_byIdCache;
	}
}
