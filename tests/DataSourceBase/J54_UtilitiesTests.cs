/*
 * Checks the helpers around a data source. A source's provider name and crypto flag come from its
 * DataSourceDescription attribute, or from the assembly title when it has none. Trading ids built
 * from a source equal those built from its name. DsUtils.GetCompressed merges one-minute bars into
 * five-minute bars, dropping an unfinished last bar when no server time says it is over. The tests
 * also check the bounds of the exchange session and link FORTS options to their futures, expiry
 * and strike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BraneTro.DataSource;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>
    /// In the Global collection: an initialized source asks Locator for the host's cache factory.
    /// </summary>
    [Collection("Global")]
    public class J54_UtilitiesTests : IDisposable
    {
        /// <summary>
        /// A new folder per test-class instance; Dispose deletes it and ignores an IOException.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "h7-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(m_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// GetProviderName and IsCryptoDataSource read this attribute.
        /// </summary>
        [DataSourceDescription("H7Described", IsCryptoProvider = true)]
        public sealed class Described : AbstractDataSource<BaseSecurity>
        {
            public Described(string folder) : base("H7Described", "H7", folder)
            {
            }

            protected override SecDataHelper MakeSecurityData(SecurityHelper sec) => null;
        }

        /// <summary>
        /// A fixed morning in the past, used as the first bar's time.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 4, 10, 0, 0);

        /// <summary>
        /// Bar i opens at 100+i, reaches a high of 101+i and a low of 99+i, closes at 100.5+i, and
        /// has a volume of 10.
        /// </summary>
        private static List<IDataBar> Minutes(int count) =>
            Enumerable.Range(0, count).Select(i => (IDataBar)new DataBar(T0.AddMinutes(i), 100 + i, 101 + i, 99 + i, 100.5 + i, 10)).ToList();

        [Fact]
        public void J54_Utilities_NameTheSourceIdentifyItsTradesAndCompressItsHistory()
        {
            using var ds = new Described(m_folder);
            Assert.True(ds.Initialize());
            Assert.Equal("H7Described", ds.GetProviderName());
            Assert.True(ds.IsCryptoDataSource());
            // A trading id built from the source and one built from its name and number compare
            // equal.
            Assert.Equal(new DataSourceTradingId("H7Described", 5), new DataSourceTradingId(ds, (TradeNumber)5));

            // Seven minutes of a past day: the second five-minute bar ended long before the
            // source's server time, so it stays although it holds two minutes.
            var bars = DsUtils.GetCompressed(Minutes(7), Interval.M1, new Interval(5, DataIntervals.MINUTE), ds);

            Assert.Equal(new[] { T0, T0.AddMinutes(5) }, bars.Select(b => b.Date));
            // Five one-minute bars with a volume of 10 each give 50.
            Assert.Equal(50, bars[0].Volume);
            // The second bar covers minutes 5 and 6, so it closes at 100.5 + 6 = 106.5.
            Assert.Equal(106.5, bars[1].Close);
        }

        [Fact]
        public void J54_ProviderName_WithoutDescription_IsTheAssemblyTitle()
        {
            var ds = new J44_DataSourceTests.Source(m_folder);
            var title = typeof(J54_UtilitiesTests).Assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;

            // Source has no description attribute, so both id and name fall back to the assembly
            // title.
            Assert.Equal(title, ds.GetProviderId());
            Assert.Equal(title, ds.GetProviderName());
            Assert.False(ds.IsCryptoDataSource());
        }

        [Theory]
        [InlineData(7, true)]
        [InlineData(10, false)]
        public void J54_Compressed_WithoutServerTime_DropsTheUnfinishedLastBar(int minutes, bool dropped)
        {
            // With a null source there is no server time: 7 minutes leave the second bar with only
            // 2 of its 5 minutes, and it is dropped, while 10 minutes complete it.
            var bars = DsUtils.GetCompressed(Minutes(minutes), Interval.M1, new Interval(5, DataIntervals.MINUTE), null);

            Assert.Equal(dropped ? new[] { T0 } : new[] { T0, T0.AddMinutes(5) }, bars.Select(b => b.Date));
        }

        [Theory]
        [InlineData("2014-01-10 09:59", true)]
        [InlineData("2014-01-10 10:00", false)]
        [InlineData("2014-01-10 18:39", false)]
        [InlineData("2014-01-10 18:40", true)]
        [InlineData("2013-08-30 18:42", false)]
        [InlineData("2013-08-30 18:45", true)]
        [InlineData("2010-01-11 10:29", true)]
        [InlineData("2010-01-11 10:30", false)]
        [InlineData("2010-01-11 18:44", false)]
        [InlineData("2010-01-11 19:00", true)]
        public void J54_MicexSession_BoundsFollowTheExchangeSchedules(string time, bool outside)
        {
            // True means the time lies outside the session; the cases sit on bounds that differ
            // between the three dates, for example 10:00 is inside on the first and 10:29 is
            // outside on the third.
            Assert.Equal(outside, DsUtils.CheckMicexSession(DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void J54_FortsOptions_GetTheirFuturesExpiryAndStrikeFromTheName()
        {
            var place = new TradePlace("H7", "FORTS", "FORTS", true);
            // FullName carries what the asserts show is read from it: the base futures name, the
            // expiry and the strike.
            Security Sec(string id, ActiveType type, string fullName = null) =>
                new Security { Id = id, Name = id, FullName = fullName ?? id, ActiveType = type, TradePlace = place };
            var futures = Sec("RTS-9.09", ActiveType.Futures);
            var call = Sec("RI130000BI9", ActiveType.OptionCall, "RTS-9.09M150909CA 130000");
            // The put's name has no space before its strike, and the strike is still read.
            var put = Sec("RI120000BU9", ActiveType.OptionPut, "RTS-9.09M150909PA120000");
            // Its base name matches a Share, not a futures contract, so BaseSecurity stays null.
            var onShare = Sec("SR100BI9", ActiveType.OptionCall, "SBRF.09M150909CA 100");
            var securities = new SecurityCollection();
            foreach (var sec in new[] { futures, call, put, onShare, Sec("SBRF.09", ActiveType.Share) })
                securities.Add(sec);

            DsUtils.UpdateFortsOptionBases(securities);

            Assert.Same(futures, call.BaseSecurity);
            Assert.Equal(new DateTime(2009, 9, 15), call.ExpirationDate);
            Assert.Equal(130000, call.Strike);
            Assert.Equal(120000, put.Strike);
            Assert.Null(onShare.BaseSecurity);
            // After the update, GetOption lists the options of the futures by its id.
            Assert.Equal(new[] { call, put }.OrderBy(s => s.Id), securities.GetOption("RTS-9.09").OrderBy(s => s.Id));
        }
    }
}
