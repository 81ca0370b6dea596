/*
 * Checks a trading data source that serves market data taken from a second, alternative provider
 * looked up by name. Each test installs a fresh ObjectContainer as the global locator and
 * registers a Manager holding provider instances. It then builds either BrokerDs, which plugs
 * mapping rules into BaseDataSourceWithAltMarketData, or HelperBroker, which hands the same rules
 * to an AltMarketDataHelper. The tests check how securities of the two sides are paired, how
 * quotes and trades are moved by the server-time difference and re-owned by the pair, and how the
 * trading source reacts when the alternative is absent, refused, disconnected or reconnected. The
 * locator is process-wide, so these tests share the Global collection and restore it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraneTro.DataCommon;
using BraneTro.DataSource;
using BraneTro.Utils;
using BraneTro.Utils.ioc;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J53_AltMarketDataTests : IDisposable
    {
        /// <summary>The host's registry of data sources.</summary>
        public sealed class Manager : IDataSourceManager
        {
            private readonly IDataSource[] m_sources;
            public Manager(params IDataSource[] sources) => m_sources = sources;
            /// <summary>
            /// Looks a provider up by its Name, not its type; an unknown name gives a completed
            /// task whose result is null, which is the case the "Missing" inputs exercise.
            /// </summary>
            public Task<IDataSource> GetAsync(string name) => Task.FromResult(m_sources.FirstOrDefault(ds => ds.Name == name));
        }

        /// <summary>The alternative provider: a small data source with one instrument and its feed.</summary>
        public class AltDs : TradableHelper
        {
            /// <summary>
            /// Public so tests can push quotes and trades into the alternative side directly and
            /// compare identities with what the trading source hands out.
            /// </summary>
            public readonly SecurityHelper Sber;
            public readonly SecDataWithTicksLoader SberData;

            public AltDs(string name, string folder) : base(name, folder, false)
            {
                // The one instrument, SBER on place ALTX with 2 decimals; the trading side's SBER
                // sets no Decimals, so a pair reporting 2 shows the value comes from here.
                Sber = new SecurityHelper { Id = "SBER", Name = "SBER", FullName = "Sberbank (alt)", TradePlace = new TradePlace(this, "ALTX", "ALTX", false), Decimals = 2, Tick = 0.01, LotSize = 1 };
                m_securities.Add(Sber);
                // Registered under the security's Id; the trade cache is named after the provider
                // and kept under the test's temp folder.
                m_secDatas[Sber.Id] = SberData = new SecDataWithTicksLoader(this, Sber, new TradeInfoCache(name + "Trades", folder), 0);
            }

            /// <summary>
            /// Connects at once with no network work; this one-hour shift against the trading
            /// source's three hours is what makes the expected time difference two hours.
            /// </summary>
            public override void Connect()
            {
                ServerTimeLocalShift = TimeSpan.FromHours(1);
                ConnectionState = DSConnectionState.Ready;
            }

            protected override void DoDisconnect() => ConnectionState = DSConnectionState.Disconnected;
        }

        /// <summary>A provider of a type the trading source does not support.</summary>
        public sealed class OtherDs : AltDs
        {
            /// <summary>
            /// Its type name differs from nameof(AltDs), so the trading sources refuse it even
            /// though it behaves like AltDs; it is registered under the name "Other".
            /// </summary>
            public OtherDs(string folder) : base("Other", folder) { }
        }

        /// <summary>The trading source: the plug-in author's part of BaseDataSourceWithAltMarketData.</summary>
        public sealed class BrokerDs : BaseDataSourceWithAltMarketData
        {
            private readonly TradePlace m_micex;
            /// <summary>
            /// Looked up in the manager on each Connect; null, an unknown name or a refused type
            /// leaves the broker with its plain securities.
            /// </summary>
            public string AltName;
            /// <summary>
            /// Read on every Connect, so a test changes it and reconnects to publish a different
            /// set.
            /// </summary>
            public string[] TradeIds = { "SBER" };

            public BrokerDs(string folder) : base("Broker", folder) => m_micex = new TradePlace(this, "MICEX", "MICEX", true);

            protected override IList<ILicenseChecker> CreateLicenseCheckers() => new ILicenseChecker[] { new DataSourceCheckHelper(() => "user", 0x5301, 1) };
            /// <summary>
            /// Exact type-name match, so a subclass such as OtherDs is not accepted.
            /// </summary>
            public override bool IsThisAltDataSourceSupported(string typeName) => typeName == nameof(AltDs);
            public override IEnumerable<string> GetAltDataSourcesSupported() => new[] { nameof(AltDs) };
            /// <summary>
            /// Only MICEX is renamed, to the alternative's ALTX; any other id passes unchanged.
            /// </summary>
            protected override string GetAltTradePlaceId(string altDsTypeName, string tpId) => tpId == "MICEX" ? "ALTX" : tpId;
            protected override string GetTradePlaceFromAltId(string altDsTypeName, string altTpId, ActiveType altSecType) => "MICEX";
            /// <summary>
            /// Security ids are the same on both sides, so SBER pairs with SBER and a broker-only
            /// id such as GAZP has no counterpart.
            /// </summary>
            protected override string GetTradeSecurityIdFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity) => altSecurity.Id;
            protected override string GetAltSecurityIdFromTradeSecurity(string altDsTypeName, IDataSourceSecurity tradeSecurity) => tradeSecurity.Id;
            protected override void AddSecurity(IDataSourceSecurity altSecurity, string exchange) { }
            public override IDataSourceTradePlace GetTradePlaceById(string id) => id == m_micex.Id ? m_micex : null;

            /// <summary>
            /// The alternative is chosen by name before any trade security is published, and
            /// ProcessAltConnect follows the publishing; the tests expect Connected here, then see
            /// the base class move the state to Connecting while the alternative is down and back
            /// to Connected when it returns.
            /// </summary>
            public override void Connect()
            {
                UpdateAltSource(AltName);
                ServerTimeLocalShift = TimeSpan.FromHours(3);
                ConnectionState = DSConnectionState.Connecting;
                // LotSize 10 and a "(broker)" full name let tests tell this half of a pair from
                // the alternative's half.
                foreach (var id in TradeIds)
                    UpdateTradeSecurity(new SecurityHelper { Id = id, Name = id, FullName = id + " (broker)", TradePlace = m_micex, LotSize = 10 });
                ProcessAltConnect();
                ConnectionState = DSConnectionState.Connected;
            }

            protected override void DoDisconnect() => ConnectionState = DSConnectionState.Disconnected;
        }

        /// <summary>A trading source that pairs its securities through an AltMarketDataHelper.</summary>
        public sealed class HelperBroker : TradableHelper, IAltMarketDataMapper
        {
            public readonly SecurityHelper Sber;
            public readonly AltMarketDataHelper Helper;

            public HelperBroker(string folder) : base("HelperBroker", folder, false)
            {
                Sber = new SecurityHelper { Id = "SBER", Name = "SBER", FullName = "SBER (broker)", TradePlace = new TradePlace(this, "MICEX", "MICEX", true), LotSize = 10 };
                m_securities.Add(Sber);
                // The helper gets this broker, which implements IAltMarketDataMapper; in this
                // class a SecurityWithAltSource can only reach m_securities through
                // AddSecurityWithAltSource or UpdateWholeSecurities.
                Helper = new AltMarketDataHelper(this, null);
            }

            /// <summary>
            /// Settable, and nothing in this class writes it; the tests expect it to read
            /// nameof(AltDs) once the helper has taken up the alternative.
            /// </summary>
            public string AltDataSourceTypeName { get; set; }
            public IDataSource AltDataSource => Helper.AltDataSource;
            public TimeSpan TimeDiffrenceWithAlt => Helper.TimeDiffrenceWithAlt;
            public bool IsThisAltDataSourceSupported(string typeName) => typeName == nameof(AltDs);
            public IEnumerable<string> GetAltDataSourcesSupported() => new[] { nameof(AltDs) };
            public void AfterAltSourceConnected() { }
            /// <summary>
            /// Every trade place maps to ALTX and every alternative place back to MICEX.
            /// </summary>
            public string GetAltTradePlaceId(string altDsTypeName, string tpId) => "ALTX";
            public string GetTradePlaceFromAltId(string altDsTypeName, string altTpId, ActiveType altSecType) => "MICEX";
            public string GetTradeSymbolFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity) => altSecurity.Name;
            public string GetTradeSecurityIdFromAltSecurity(string altDsTypeName, IDataSourceSecurity altSecurity) => altSecurity.Id;
            public string GetAltSecurityIdFromTradeSecurity(string altDsTypeName, IDataSourceSecurity tradeSecurity) => tradeSecurity.Id;
            public void AddSecurityWithAltSource(SecurityWithAltSource secWithAltSource) => m_securities.Add(secWithAltSource);
            /// <summary>
            /// Appends what the helper returns for Sber; tests expect GetSecurityById("SBER") to
            /// give a pair while an alternative is set and Sber itself once it is cleared.
            /// </summary>
            public void UpdateWholeSecurities() => m_securities.Add(Helper.UpdateTradeSecurity(Sber));

            public override void Connect()
            {
                // Same three-hour shift as BrokerDs against the alternative's one hour, so the
                // expected difference is again two hours.
                ServerTimeLocalShift = TimeSpan.FromHours(3);
                ConnectionState = DSConnectionState.Ready;
            }

            protected override void DoDisconnect() => ConnectionState = DSConnectionState.Disconnected;
        }

        /// <summary>
        /// A fresh folder name per test instance, with the GUID in "N" form (digits only, no
        /// hyphens), so trade caches from different tests never share files.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "h10-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read during field initialisation, before the constructor replaces the provider, so
        /// Dispose can put the earlier locator back.
        /// </summary>
        private readonly IServiceLocator m_prevLocator = Locator.Current;
        private readonly ObjectContainer m_container = new ObjectContainer();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and
        /// container.
        /// </summary>
        public J53_AltMarketDataTests()
        {
            Directory.CreateDirectory(m_folder);
            Locator.SetLocatorProvider(() => m_container);
        }

        public void Dispose()
        {
            // Puts back the earlier locator, or clears the provider when there was none.
            Locator.SetLocatorProvider(m_prevLocator == null ? null : () => m_prevLocator);
            // Only IOException is swallowed during folder cleanup; other exceptions still fail the
            // test.
            try { Directory.Delete(m_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Fails the test when Wait.Until returns false; used where a reaction of the data source
        /// may land after the triggering call returns.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Assert.True(Wait.Until(condition));
        }

        [Fact]
        public void J53_TradingSourceServesShiftedMarketDataOfTheAlternativeProvider()
        {
            var alt = new AltDs("AltFeed", m_folder);
            m_container.Register<IDataSourceManager>(new Manager(alt));
            var broker = new BrokerDs(m_folder) { AltName = "AltFeed" };
            Assert.Equal(LicenseState.NoKey, broker.LicenseState);

            broker.Connect();
            Assert.Equal(DSConnectionState.Connected, broker.ConnectionState);
            Assert.True(alt.IsReady);
            // The broker's three-hour shift minus the alternative's one hour.
            Assert.Equal(TimeSpan.FromHours(2), broker.TimeDiffrenceWithAlt);

            // The pair keeps the broker's full name and MICEX place but reports the alternative's
            // 2 decimals.
            var sec = Assert.IsType<SecurityWithAltSource>(broker.GetSecurityById("SBER"));
            Assert.Same(alt.Sber, sec.AltSecurity);
            Assert.Equal("SBER (broker)", sec.TradeSecurity.FullName);
            Assert.Equal("MICEX", sec.TradePlace.Id);
            Assert.Equal(2, sec.Decimals);

            var data = Assert.IsType<BaseDataSourceWithAltMarketData.AltSecurityData>(broker.GetSecurityData(sec));
            Assert.Same(alt.SberData, data.AltData);
            var trades = new List<ITrade>();
            FinInfo finInfo = null;
            data.Attach((d, fi) => finInfo = fi, (d, op, list) => trades.AddRange(list), null);

            // Worked example: the alternative reports a trade at 10:00 today; with the two-hour
            // difference the trading side must see 12:00, with price 250.5 and quantity 7
            // unchanged.
            var at = DateTimeUtils.Today.AddHours(10);
            alt.Sber.FinInfo.LastPrice = 250.5;
            alt.Sber.FinInfo.LastUpdate = at;
            alt.SberData.FireFinInfoUpdated();
            alt.SberData.AddNewTrades(new[] { alt.SberData.MakeNewTrade(at, 250.5, 7, true) }, true);

            // Both the quote and the trades handed out are re-owned by the pair, not by the
            // alternative's security.
            Assert.Same(sec, finInfo.Security);
            Assert.Equal((250.5, at.AddHours(2)), (finInfo.LastPrice.Value, finInfo.LastUpdate));
            var live = Assert.Single(trades);
            Assert.Equal((at.AddHours(2), 250.5, 7.0), (live.Date, live.Price, live.Quantity));
            // History read back through the trading side is shifted the same way as the live
            // trade.
            var stored = Assert.Single(data.GetTrades(DateTimeUtils.Today, DateTime.MaxValue, 100));
            Assert.Equal((at.AddHours(2), 250.5, 7.0), (stored.Date, stored.Price, stored.Quantity));
            Assert.Same(sec, ((Trade)live).Security);
            Assert.Same(sec, ((Trade)stored).Security);

            // Dropping the alternative sends the broker back to Connecting, and reconnecting it
            // restores Connected with no call on the broker.
            alt.Disconnect();
            Assert.Equal(DSConnectionState.Connecting, broker.ConnectionState);
            alt.Connect();
            Assert.Equal(DSConnectionState.Connected, broker.ConnectionState);
        }

        /// <summary>
        /// Registers AltFeed and an OtherDs named "Other" so each test picks its alternative only
        /// through altName.
        /// </summary>
        private BrokerDs ConnectBroker(AltDs alt, string altName = "AltFeed")
        {
            m_container.Register<IDataSourceManager>(new Manager(alt, new OtherDs(m_folder)));
            var broker = new BrokerDs(m_folder) { AltName = altName };
            broker.Connect();
            return broker;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J53_GetBars_WithoutHandlerGivesTheWholeRangeAndWithHandlerReportsItLater(bool withHandler)
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = ConnectBroker(alt);
            var data = broker.GetSecurityData(broker.GetSecurityById("SBER"));
            var today = DateTimeUtils.Today;
            alt.SberData.MakeNewTrade(today.AddDays(-1).AddHours(12), 249, 1, true);
            alt.SberData.MakeNewTrade(today.AddHours(10), 250, 2, false);

            List<IDataBar> later = null;
            var bars = data.GetBars(null, today.AddDays(-1), DateTime.MaxValue, Interval.TICKS, 100, withHandler ? (d, b) => { Assert.Same(data, d); later = b; } : null);

            // Trades at 12:00 yesterday and 10:00 today come out shifted by two hours, at 14:00
            // and 12:00; with a handler the immediate result holds only today's bar and the whole
            // range arrives later through the handler, whose first argument must be this same data
            // object.
            var whole = new[] { today.AddDays(-1).AddHours(14), today.AddHours(12) };
            if (withHandler)
            {
                Assert.Equal(whole.Skip(1), bars.Select(b => b.Date));
                WaitFor(() => later != null);
                bars = later;
            }
            Assert.Equal(whole, bars.Select(b => b.Date));
        }

        [Fact]
        public void J53_AttachInSteps_DeliversEachUpdateOnceAndDetachStopsIt()
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = ConnectBroker(alt);
            var data = broker.GetSecurityData(broker.GetSecurityById("SBER"));
            int finInfos = 0, trades = 0;
            NewFinInfoDelegate onFinInfo = (d, fi) => finInfos++;
            BlockTradeDelegate onTrades = (d, op, list) => trades += list.Count();
            // Attaching the two handlers in separate calls must still deliver each feed event
            // once, and one Detach naming both removes them together, so the counters stay at one
            // after a second feed.
            data.Attach(onFinInfo, null, null);
            data.Attach(null, onTrades, null);

            void Feed()
            {
                alt.SberData.FireFinInfoUpdated();
                alt.SberData.AddNewTrades(new[] { alt.SberData.MakeNewTrade(DateTimeUtils.Today.AddHours(10), 250, 1, true) }, true);
            }

            Feed();
            Assert.Equal((1, 1), (finInfos, trades));
            data.Detach(onFinInfo, onTrades, null);
            Feed();
            Assert.Equal((1, 1), (finInfos, trades));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Other")]
        [InlineData("Missing")]
        public void J53_WithoutAcceptedAlternative_TradingSourceKeepsItsOwnSecurities(string altName)
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = ConnectBroker(alt, altName);

            // null means no alternative, "Other" a refused type and "Missing" a name the manager
            // does not know; in each case the broker connects on its own with no time difference,
            // plain securities, no security data, and never connects AltFeed.
            Assert.Equal(DSConnectionState.Connected, broker.ConnectionState);
            Assert.Equal(TimeSpan.Zero, broker.TimeDiffrenceWithAlt);
            var sec = Assert.IsType<SecurityHelper>(broker.GetSecurityById("SBER"));
            Assert.Null(broker.GetSecurityData(sec));
            Assert.Equal(DSConnectionState.Disconnected, alt.ConnectionState);
        }

        [Fact]
        public void J53_GetSecurityData_GivesNullForASecurityWithoutAlternativeCounterpart()
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = ConnectBroker(alt, null);
            // Changed before reconnecting because Connect reads TradeIds; this first pass has no
            // alternative, so SBER and GAZP are both plain.
            broker.TradeIds = new[] { "SBER", "GAZP" };
            broker.Disconnect();
            broker.Connect();
            Assert.IsType<SecurityHelper>(broker.GetSecurityById("GAZP"));

            broker.Disconnect();
            broker.AltName = "AltFeed";
            broker.Connect();
            // Pairing can land after Connect returns, hence the wait; the alternative has no GAZP,
            // so only SBER becomes a pair.
            WaitFor(() => broker.GetSecurityById("SBER") is SecurityWithAltSource);

            var gazp = Assert.IsType<SecurityHelper>(broker.GetSecurityById("GAZP"));
            Assert.Null(broker.GetSecurityData(gazp));
            Assert.NotNull(broker.GetSecurityData(broker.GetSecurityById("SBER")));
        }

        [Fact]
        public void J53_GetSecurities_SearchesTheAlternativeAndKeepsThePairing()
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = ConnectBroker(alt);
            var pair = (SecurityWithAltSource)broker.GetSecurityById("SBER");
            var tradeSec = pair.TradeSecurity;

            // The search must hand back the existing pair object, not a new one, and leave both
            // its halves in place.
            var found = broker.GetSecurities("SBER", ActiveType.All, "MICEX", null, true).ToArray();

            Assert.Same(pair, Assert.Single(found));
            Assert.Same(tradeSec, pair.TradeSecurity);
            Assert.Same(alt.Sber, pair.AltSecurity);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J53_Disconnect_TakesDownOnlyAnAlternativeItConnectedItself(bool altConnectedBefore)
        {
            var alt = new AltDs("AltFeed", m_folder);
            if (altConnectedBefore)
                alt.Connect();
            var broker = ConnectBroker(alt);
            Assert.Equal(DSConnectionState.Connected, broker.ConnectionState);

            broker.Disconnect();
            // An alternative already Ready before the broker connected stays Ready; one the broker
            // connected itself goes down with it.
            var expected = altConnectedBefore ? DSConnectionState.Ready : DSConnectionState.Disconnected;
            WaitFor(() => alt.ConnectionState == expected);
            // After the expected state appears, a short pause and a second check catch a later
            // change in the wrong direction.
            Thread.Sleep(50);
            Assert.Equal(expected, alt.ConnectionState);
        }

        private HelperBroker HelperBrokerWith(AltDs alt)
        {
            m_container.Register<IDataSourceManager>(new Manager(alt, new OtherDs(m_folder)));
            var broker = new HelperBroker(m_folder);
            // Pairing is driven through the helper before the broker itself connects.
            broker.Helper.UpdateAltSource("AltFeed");
            WaitFor(() => broker.GetSecurityById("SBER") is SecurityWithAltSource);
            return broker;
        }

        [Fact]
        public void J53_Helper_PairsSecuritiesAndConnectsTheAlternativeWithTheTradingSource()
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = HelperBrokerWith(alt);
            Assert.Same(alt, broker.AltDataSource);
            Assert.Equal(nameof(AltDs), broker.AltDataSourceTypeName);
            var pair = (SecurityWithAltSource)broker.GetSecurityById("SBER");
            Assert.Equal((alt.Sber, broker.Sber, "MICEX"), (pair.AltSecurity, pair.TradeSecurity, pair.TradePlace.Id));

            broker.Connect();
            WaitFor(() => broker.IsReady);
            Assert.True(alt.IsReady);
            Assert.Equal(TimeSpan.FromHours(2), broker.TimeDiffrenceWithAlt);
            alt.Disconnect();
            // With the helper the broker reports Reconecting while the alternative is down, where
            // BrokerDs reports Connecting.
            Assert.Equal(DSConnectionState.Reconecting, broker.ConnectionState);
            alt.Connect();
            Assert.True(broker.IsReady);
            broker.Disconnect();

            // An empty name clears the alternative; the broker must fall back to its own Sber and
            // drop the reference.
            broker.Helper.UpdateAltSource("");
            WaitFor(() => broker.GetSecurityById("SBER") == (object)broker.Sber);
            Assert.Null(broker.AltDataSource);
        }

        [Theory]
        [InlineData("Other")]
        [InlineData("Missing")]
        public void J53_Helper_DropsAnUnsupportedOrUnknownAlternative(string altName)
        {
            var alt = new AltDs("AltFeed", m_folder);
            var broker = HelperBrokerWith(alt);

            // Switching from the accepted AltFeed to a refused or unknown name undoes the pairing.
            broker.Helper.UpdateAltSource(altName);
            WaitFor(() => broker.GetSecurityById("SBER") == (object)broker.Sber);
            Assert.Null(broker.AltDataSource);
            // Asking the helper to map for OtherDs, a type it does not support, throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => broker.Helper.GetAltTradePlaceId(nameof(OtherDs), "MICEX"));
        }
    }
}
