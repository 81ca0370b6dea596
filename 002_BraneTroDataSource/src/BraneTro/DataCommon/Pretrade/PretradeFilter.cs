/*
 * Pretrade settings: a tree of filters whose root is an account, whose inner nodes are groups and
 * whose leaves are tickers. Every filter carries the same rules: blocked time intervals, allowed
 * sides and order types, and limits that each apply only while enabled. A new filter allows
 * both sides and every order type, and has no limit enabled.
 */
using System;
using System.Collections.Generic;
using BraneTro.Utils;

namespace BraneTro.DataCommon.Pretrade
{
    public class PretradeFilter
    {
        /// <summary>
        /// For a ticker, the name of its security (IDataSourceSecurity.Name); for an account, the
        /// account id.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Windows in which orders are refused.
        /// </summary>
        public List<PretradeTimeInterval> TimeIntervals { get; set; } = new List<PretradeTimeInterval>();

        public bool IsEnabledOrderBuy { get; set; } = true;
        public bool IsEnabledOrderSell { get; set; } = true;
        /// <summary>
        /// Order types are restricted by the four flags below only while this is set.
        /// </summary>
        public bool IsEnabledOrderFilters { get; set; }
        public bool IsEnabledOrderLimit { get; set; } = true;
        public bool IsEnabledOrderByMarket { get; set; } = true;
        public bool IsEnabledOrderCondFall { get; set; } = true;
        public bool IsEnabledOrderCondGrowth { get; set; } = true;

        public ToggleValue<double> OrderRestrictionAbsoluteVolumeOfContracts { get; set; } = new ToggleValue<double>();
        /// <summary>
        /// Value: window in seconds; Value2: number of orders.
        /// </summary>
        public ToggleValue<double, double> OrderMaxAmountPerInterval { get; set; } = new ToggleValue<double, double>();
        /// <summary>
        /// Value: window in seconds; Value2: volume.
        /// </summary>
        public ToggleValue<double, double> OrderRestrictionMaxVolumePerInterval { get; set; } = new ToggleValue<double, double>();
        /// <summary>
        /// Value: centre price; Value2: deviation in ticks.
        /// </summary>
        public ToggleValue<double, double> AbsolutePriceValue { get; set; } = new ToggleValue<double, double>();
        /// <summary>
        /// Value: centre price; Value2: deviation in percent.
        /// </summary>
        public ToggleValue<double, double> RelativePriceValue { get; set; } = new ToggleValue<double, double>();
        public ToggleValue<double> PositionMaxIntradayInMomentLong { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionMaxIntradayInMomentShort { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionMaxIntradayAccumulateLong { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionMaxIntradayAccumulateShort { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> SummaryVolumeBuy { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> SummaryVolumeSell { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> SummaryVolume { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> NetVolume { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionVolumeLong { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionVolumeShort { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionCumulativeVolumeLong { get; set; } = new ToggleValue<double>();
        public ToggleValue<double> PositionCumulativeVolumeShort { get; set; } = new ToggleValue<double>();
        /// <summary>
        /// Value: seconds an order may stay active before it is cancelled.
        /// </summary>
        public ToggleValue<double> OrderValidity { get; set; } = new ToggleValue<double>();

        /// <summary>
        /// Security whose price converts a lot value into money; an empty SecurityId means none.
        /// </summary>
        public BaseData EstimatedFutures { get; set; } = new BaseData();
    }

    public class PretradeTimeInterval
    {
        public bool IsActive { get; set; }
        public TimeSpan BeginTime { get; set; }
        /// <summary>
        /// Not included in the window.
        /// </summary>
        public TimeSpan EndTime { get; set; }
        public IntervalType IntervalType { get; set; }
        /// <summary>
        /// The date, for IntervalType.SpecificDate.
        /// </summary>
        public DateTime SpecificDate { get; set; }
    }

    public class PretradeGroup : PretradeFilter
    {
        public List<PretradeFilter> Items { get; set; } = new List<PretradeFilter>();
    }

    public class PretradeAccount : PretradeGroup
    {
        /// <summary>
        /// Name of the data source the account belongs to.
        /// </summary>
        public string ProviderName { get; set; }
        /// <summary>
        /// Only executing accounts are watched.
        /// </summary>
        public bool IsExecute { get; set; }
        /// <summary>
        /// Orders whose signal contains "$Close$" skip every check.
        /// </summary>
        public bool EnableClosePositionOrders { get; set; }
        public ToggleValue<double> AbsoluteLossForDenyOrders { get; set; } = new ToggleValue<double>();
        /// <summary>
        /// In percent of the money balance at the session's start.
        /// </summary>
        public ToggleValue<double> RelativeLossForDenyOrders { get; set; } = new ToggleValue<double>();
    }

    public class PretradeTicker : PretradeFilter
    {
        public BaseData SecurityData { get; set; }
    }
}
