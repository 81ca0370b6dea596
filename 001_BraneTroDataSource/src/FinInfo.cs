/*
 * Mutable snapshot of live market data for one instrument: best quotes and sizes, last trade,
 * session totals, price limits, deposits and option values. Values are nullable so a missing value
 * can be told apart from zero. A few read-only properties derive expiration, asset type, tick and
 * strike from the attached Security. Identity rests solely on LastUpdate: two snapshots with the
 * same update time are equal and hash alike whatever their prices.
 * BidAskBar.MakeAdditionalWithNewBidAsk reads the quotes, sizes, volatility and theoretical price
 * from a snapshot to refresh a placeholder bar.
 */
using System;

using BraneTro.Utils;

namespace BraneTro.DataSource
{
    [Serializable]
    public class FinInfo : IEquatable<FinInfo>, ICloneable
    {
        /// <summary>
        /// Инструмент.
        /// </summary>
        public IDataSourceSecurity Security { get; set; }

        /// <summary>
        /// Бид - лучшая цена покупки.
        /// </summary>
        public double? Bid { get; set; }

        /// <summary>
        /// Аск - лучшая цена продажи.
        /// </summary>
        public double? Ask { get; set; }

        /// <summary>
        /// Объем контрактов по лучшей цене покупки.
        /// </summary>
        public double? BidSize { get; set; }

        /// <summary>
        /// Объем контрактов по лучшей цене продажи.
        /// </summary>
        public double? AskSize { get; set; }

        /// <summary>
        /// Цена открытия бара.
        /// </summary>
        public double? OpenPrice { get; set; }

        /// <summary>
        /// Цена закрытия сделки.
        /// </summary>
        public double? LastPrice { get; set; }

        /// <summary>
        /// Размер сделки.
        /// </summary>
        public double? LastSize { get; set; }

        /// <summary>
        /// Средняя цена — VWAP.
        /// </summary>
        public double? AvgPrice { get; set; }

        /// <summary>
        /// Цена закрытия предыдущей сессии.
        /// </summary>
        public double? ClosePrice { get; set; }

        /// <summary>
        /// Изменение цены в рублях.
        /// </summary>
        public double? Change { get; set; }

        /// <summary>
        /// Изменение цены в процентах.
        /// </summary>
        public double? ChangePercent { get; set; }

        /// <summary>
        /// Максимальный объем сделки.
        /// </summary>
        public double? MaxDeal { get; set; }

        /// <summary>
        /// Минимальный объем сделки.
        /// </summary>
        public double? MinDeal { get; set; }

        /// <summary>
        /// Суммарный объем сделок в контрактах.
        /// </summary>
        public double? SumQty { get; set; }

        /// <summary>
        /// Суммарный объем сделок в деньгах - объем сделок в шт. умножить на стоимость всех пунктов цены контракта.
        /// </summary>
        public double? SumVolume { get; set; }

        /// <summary>
        /// Количество сделок.
        /// </summary>
        public double? NoDeal { get; set; }

        /// <summary>
        /// Последнее время обновления информации - получения информации по инструменту с локального сервера биржи 
        /// (надо сравнивать время с админ. дейтой).
        /// </summary>
        public DateTime LastUpdate { get; set; }


        /// <summary>
        /// Последнее время обновления сделок.
        /// </summary>
        public DateTime? LastTradeUpdate { get; set; }


        /// <summary>
        /// Цена предыдущей сделки.
        /// </summary>
        public double? PrevPrice { get; set; }

        /// <summary>
        /// Средняя цена за предыдущие 2 интервала. Вычисляется только если интервал времени между последней и предыдущей 
        /// сделкой меньше 2 интервалов.
        /// Если нет сделки, интервал меньше или равен двум предыдущим, то тег отсутствует.
        /// </summary>
        public double? Price2PrevAvg { get; set; }

        /// <summary>
        /// Суммарный объем по лучшей цене покупки.
        /// </summary>
        public double? BuySqty { get; set; }

        /// <summary>
        /// Количество заявок по лучшей цене покупки.
        /// </summary>
        public double? BuyCount { get; set; }

        /// <summary>
        /// Суммарный объем по лучшей цене продажи.
        /// </summary>
        public double? SellSqty { get; set; }

        /// <summary>
        /// Количество заявок по лучшей цене продажи.
        /// </summary>
        public double? SellCount { get; set; }

        /// <summary>
        /// Статус.
        /// </summary>
        public string StatusDescription { get; set; }

        /// <summary>
        /// Признак торгуемости инструмента на бирже, если в данный момент буфер пуст - биржа не торгует, можно удалить такую бумагу.
        /// </summary>
        public bool IsTradingEnabled { get; set; }

        /// <summary>
        /// Гарантийное обеспечение покупателя.
        /// </summary>
        public double? BuyDeposit { get; set; }

        /// <summary>
        /// Гарантийное обеспечение продавца.
        /// </summary>
        public double? SellDeposit { get; set; }

        /// <summary>
        /// Верхний лимит цены.
        /// </summary>
        public double? PriceMax { get; set; }

        /// <summary>
        /// Нижний лимит цены.
        /// </summary>
        public double? PriceMin { get; set; }

        /// <summary>
        /// BidAskBar.MakeAdditionalWithNewBidAsk keeps the bar's own StepPrice and doesn't read
        /// this one.
        /// </summary>
        public double? StepPrice { get; set; }

        public double? Volatility { get; set; }
        public double? TheoreticalPrice { get; set; }

        public double? HighBid { get; set; }
        public double? LowOffer { get; set; }

        public double? OpenInterest { get; set; }

        /// <summary>
        /// Null without a security, or when its expiration year falls outside 1900–9000. Sentinel
        /// dates such as DateTime.MinValue (year 1) or DateTime.MaxValue (year 9999) therefore read
        /// as no expiration.
        /// </summary>
        public DateTime? ExpirationDate => Security == null || Security.ExpirationDate.Year < 1900 || Security.ExpirationDate.Year > 9000 ? (DateTime?)null : Security.ExpirationDate;

        /// <summary>
        /// Null when no Security is attached.
        /// </summary>
        public ActiveType? ActiveType => Security?.ActiveType;

        /// <summary>
        /// Null when no Security is attached.
        /// </summary>
        public double? Tick => Security?.Tick;

        /// <summary>
        /// A strike that DoubleUtil.IsZero judges as zero is reported as null, so zero and missing
        /// read the same.
        /// </summary>
        public double? Strike
        {
            get
            {
                var strike = Security?.Strike;
                if (strike != null && DoubleUtil.IsZero(strike.Value))
                    strike = null;
                return strike;
            }
        }

        /// <summary>
        /// Any object that is not a FinInfo, including null, is unequal.
        /// </summary>
        public override bool Equals(object other)
        {
            var result = false;
            var otherInfo = other as FinInfo;
            if (otherInfo != null)
                result = Equals(otherInfo);
            return result;
        }

        /// <summary>
        /// Hashes only LastUpdate, consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return LastUpdate.GetHashCode();
        }

        /// <summary>
        /// Shallow copy; the clone shares the same Security object.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Gives Id:Bid:Ask, with an empty id when there is no security and empty text for missing
        /// quotes, e.g. "ABC:101.5:102" or "ABC::".
        /// </summary>
        public override string ToString()
        {
            return $"{(Security != null ? Security.Id : string.Empty)}:{Bid}:{Ask}";
        }

        /// <summary>
        /// Compares only update times: two snapshots with different Bid but the same LastUpdate are
        /// equal.
        /// </summary>
        public bool Equals(FinInfo other)
        {
            if (ReferenceEquals(other, null))
                return (false);

            return LastUpdate == other.LastUpdate;
        }

        /// <summary>
        /// Handles null on both sides without calling Equals on a null reference; two nulls are
        /// equal.
        /// </summary>
        public static bool operator ==(FinInfo lhs, FinInfo rhs)
        {
            // Joined null == null
            if (ReferenceEquals(lhs, null))
                return (ReferenceEquals(rhs, null));

            return lhs.Equals(rhs);
        }

        public static bool operator !=(FinInfo lhs, FinInfo rhs)
        {
            return !(lhs == rhs);
        }
    }
}
