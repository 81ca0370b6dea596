/*
 * Checks CachePeriodRestrictions as an editable settings object. It covers per-property validation
 * messages through the indexer, the combined Error list, CopyFrom and ShortValue. It also checks
 * that a Clone can be edited without touching its source or raising the source's PropertyChanged.
 */
using System.Collections.Generic;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    public class J37_CachePeriodTests
    {
        [Fact]
        public void J37_CachePeriodRestrictions_validate_copy_and_clone()
        {
            var settings = new CachePeriodRestrictions { ExecutedOrdersStoragePeriod = 60, TradesStoragePeriod = 90 };
            // With trades kept 90 days but executed orders only 60, the trades property reports a
            // message naming executed orders, and Error lists both failing properties in that
            // order.
            Assert.Contains("executed orders", settings[nameof(CachePeriodRestrictions.TradesStoragePeriod)]);
            Assert.NotEmpty(settings[nameof(CachePeriodRestrictions.ExecutedOrdersStoragePeriod)]);
            Assert.Equal("TradesStoragePeriod, ExecutedOrdersStoragePeriod", settings.Error);

            // Raising executed orders to 90 clears the trades message, yet the test still expects
            // an error on executed orders.
            settings.ExecutedOrdersStoragePeriod = 90;
            Assert.Empty(settings[nameof(CachePeriodRestrictions.TradesStoragePeriod)]);
            Assert.Equal("ExecutedOrdersStoragePeriod", settings.Error);

            var copy = new CachePeriodRestrictions();
            copy.CopyFrom(settings);
            // Values never set on the source come through as well: 365 for cancelled orders and
            // false for the switch. ShortValue joins the three periods in cancelled, executed,
            // trades order.
            Assert.Equal((false, 365, 90, 90, "365;90;90"), (copy.IsUseCachePeriodRestrictions, copy.CanceledOrdersStoragePeriod, copy.ExecutedOrdersStoragePeriod, copy.TradesStoragePeriod, copy.ShortValue));
        }

        [Fact]
        public void J37_A_clone_is_edited_apart_from_its_source()
        {
            var settings = new CachePeriodRestrictions { IsUseCachePeriodRestrictions = true };
            // Copying an object onto itself is expected to leave it unchanged.
            settings.CopyFrom(settings);
            var changed = new List<string>();
            settings.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            var clone = (CachePeriodRestrictions)settings.Clone();
            clone.TradesStoragePeriod = 400;
            // 400 days fails validation on the clone, and ShortValue still shows 365 for all three
            // periods.
            Assert.NotEmpty(clone[nameof(CachePeriodRestrictions.TradesStoragePeriod)]);

            Assert.Equal((true, 400, "365;365;365"), (clone.IsUseCachePeriodRestrictions, clone.TradesStoragePeriod, clone.ShortValue));
            Assert.Equal(365, settings.TradesStoragePeriod);
            Assert.Empty(settings.Error);
            Assert.Empty(changed);
        }
    }
}
