using System.Collections.Generic;
using System.Runtime.Serialization;

using BraneTro.Utils.Cache;

namespace BraneTro.DataSource
{
    /// <summary>
    /// Базовый класс бумаги.
    /// </summary>
    [DataContract]
    public class BaseSecurity
    {
        /// <summary>
        /// Id бумаги.
        /// </summary>
        [DataMember]
        public string Id;

        /// <summary>
        /// Внутренний Id бумаги.
        /// </summary>
        [DataMember]
        public string InternalId;

        /// <summary>
        /// Наименовние бумаги.
        /// </summary>
        [DataMember]
        public string Name;

        /// <summary>
        /// Название площадки.
        /// </summary>
        [DataMember]
        public string TradePlace;

        /// <summary>
        /// Тик цены.
        /// </summary>
        [DataMember]
        public double Tick;

        /// <summary>
        /// Количество цифр после запятой.
        /// </summary>
        [DataMember]
        public int Decimals;

        /// <summary>
        /// Минимальный шаг цены лота.
        /// </summary>
        [DataMember]
        public double LotTick;

        /// <summary>
        /// Размер лота.
        /// </summary>
        [DataMember]
        public double LotSize;
    }

    /// <summary>
    /// Сохраняемый кеш бумаг.
    /// </summary>
    [CollectionDataContract(Name = "Actives", ItemName = "Active", KeyName = "key_code", ValueName = "active_value")]
    public class BaseSecuritiesCache<T> : SortedDictionary<string, T> where T : BaseSecurity
    {
    }

    /// <summary>
    /// Класс списка значений бумаг.
    /// </summary>
    public class BaseSecurities<T>
        : DataCacheValues<string, T, BaseSecuritiesCache<T>> where T : BaseSecurity, new()
    {
        /// <summary>
        /// Инициализирует экземпляр по умолчанию.
        /// </summary>
        public BaseSecurities()
            : base(id => new T { Id = id })
        {
        }
    }
}
