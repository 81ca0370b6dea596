/*
 * Extension helpers that snap prices and lot sizes to an instrument's tick grid, turn prices into
 * integer ids, and compare instruments by identity. Rounding first moves a value to the nearest
 * multiple of the tick, then rounds to the instrument's Decimals to strip floating-point residue.
 * A non-positive tick skips the first step, and negative Decimals skips the second.
 */
using System;
using System.Diagnostics.Contracts;
using BraneTro.Utils;

namespace BraneTro.DataSource
{
    public static class DataSourceSecurityHelper
    {
        /// <summary>
        /// Uses the tick that GetTick gives for this price. Example: tick 0.05, price 10.12 gives
        /// 10.12/0.05 = 202.4, rounded to 202, times 0.05 ≈ 10.1, and rounding to 2 decimals yields
        /// exactly 10.1. Math.Round here rounds halves to even.
        /// </summary>
        public static double RoundPrice(this IDataSourceSecurity sec, double price)
        {
            var tick = sec.GetTick(price);
            if (tick > 0)
            {
                price = Math.Round(price / tick) * tick;
            }
            return sec.Decimals >= 0 ? Math.Round(price, sec.Decimals) : price;
        }

        /// <summary>
        /// Same steps as RoundPrice, but always with the fixed Tick.
        /// </summary>
        public static double RoundPriceFromTick(this IDataSourceSecurity sec, double price)
        {
            if (sec.Tick > 0)
            {
                price = Math.Round(price / sec.Tick) * sec.Tick;
            }
            return sec.Decimals >= 0 ? Math.Round(price, sec.Decimals) : price;
        }

        /// <summary>
        /// Fractional lot steps round to the nearest step. Steps of 1 or more truncate toward zero,
        /// so the size never grows in magnitude. Example: LotTick 10 turns 27 into 20; LotTick 0.1
        /// turns 0.26 into 0.3.
        /// </summary>
        public static double RoundLots(this IDataSourceSecurity sec, double shares)
        {
            if (sec.LotTick > 0)
            {
                if (sec.LotTick < 1)
                {
                    return Math.Round(shares / sec.LotTick) * sec.LotTick;
                }
                return Math.Truncate(shares / sec.LotTick) * sec.LotTick;
            }

            return shares;
        }

        /// <summary>
        /// A null price gives 0; with no security, the price itself is truncated to int.
        /// </summary>
        public static int PriceId(this IDataSourceSecurity security, double? price)
        {
            var result = 0.0;
            if (price != null)
            {
                result = security?.MakePriceId(price.Value) ?? price.Value;
            }
            return (int)result;
        }

        /// <summary>
        /// With a tick, the id is the number of ticks in the price, e.g. 12.34 / 0.01 = 1234.
        /// Without one, the price is scaled by 10 to the power Decimals + 1, with Decimals taken as
        /// 1 when negative; e.g. 12.34 with 2 decimals gives 12340. Values above Int32.MaxValue are
        /// divided by 10 until they fit, dropping low digits: 5,000,000,000 becomes 500,000,000.
        /// </summary>
        public static int MakePriceId(this IDataSourceSecurity sec, double price)
        {
            double res;
            if (sec.Tick <= 0)
            {
                var decimals = sec.Decimals >= 0 ? sec.Decimals : 1;
                res = decimals > 0 ? price * Math.Pow(10, decimals + 1) : price;
            }
            else
            {
                res = Math.Round(price / sec.Tick);
            }

            var id = (ulong)res;
            while (id > Int32.MaxValue)
                id /= 10;
            return (int)id;
        }

        /// <summary>
        /// The security argument is ignored; only the tick matters.
        /// </summary>
        public static int DecimalsFromTick(this IDataSourceSecurity sec, double tick)
        {
            return DecimalsFromTick(tick);
        }

        public static int DecimalsFromTick(double tick)
        {
            return DoubleUtil.GetDecimalPlaces(tick);
        }

        public static string TradePlaceId(this IDataSourceSecurity sec)
        {
            return sec.TradePlace != null ? sec.TradePlace.Id : string.Empty;
        }

        public static string TradePlaceName(this IDataSourceSecurity sec)
        {
            return sec.TradePlace != null ? sec.TradePlace.Name : string.Empty;
        }

        /// <summary>
        /// Matches on Id, trade place id (empty when absent) and DSName. Called with instance
        /// syntax on an IDataSourceSecurity, the object's own Equals is chosen over this extension.
        /// </summary>
        public static bool Equals(this IDataSourceSecurity sec, object obj)
        {
            if (!(obj is IDataSourceSecurity))
                return false;

            var other = (IDataSourceSecurity)obj;
            return sec.Id == other.Id
                   && TradePlaceId(sec) == TradePlaceId(other)
                   && sec.DSName == other.DSName;
        }

        /// <summary>
        /// Nulls never match. An option is replaced by its base security before comparing, so it is
        /// compared as its underlying.
        /// </summary>
        public static bool IsEqual(this IDataSourceSecurity sec1, IDataSourceSecurity sec2)
        {
            if (sec1 == null || sec2 == null)
                return false;

            if (sec1.IsOption)
                sec1 = sec1.BaseSecurity;

            return sec1.Equals(sec2.IsOption ? sec2.BaseSecurity : sec2);
        }
    }
}
