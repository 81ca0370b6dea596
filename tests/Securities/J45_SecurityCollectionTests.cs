/*
 * Tests SecurityCollection both on a small in-memory sample and through a minimal
 * AbstractDataSource subclass. The sample holds two shares, a future, options on that future and
 * one option without a base. In the first test, a source is initialized, given one security,
 * connected, disconnected and disposed, after which a securities file exists in its folder. A
 * second source over the same folder loads that security back, and OptionHelper resolves an option
 * chain through the IDataSourceManager registered in a Locator container. Because the Locator
 * provider is global, the class runs in the Global collection and the provider is reset in a
 * finally block. The remaining tests cover filters, expirations, chains, removal, replacement and
 * the full-name index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraneTro.DataCommon;
using BraneTro.DataSource;
using BraneTro.Utils;
using BraneTro.Utils.ioc;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J45_SecurityCollectionTests
    {
        /// <summary>The smallest connector a plug-in author writes: securities from MakeSecurity, options from its collection.</summary>
        public sealed class Source : AbstractDataSource<BaseSecurity>, IOptionSupport
        {
            public Source(string name, string folder) : base(name, "TP", folder) { }
            protected override SecDataHelper MakeSecurityData(SecurityHelper sec) => new SecDataWithTicksLoader(this, sec, m_allTrades, 20);
            /// <summary>
            /// The given number of decimals sets the tick: 2 decimals give a tick of 0.01.
            /// </summary>
            public void AddSecurity(string id, int decimals) => MakeSecurity(id, decimals);
            public SecurityCollection Securities => m_securities;
            public IEnumerable<OptionSecurity> GetOptions() => m_securities.GetOptions();
            public IEnumerable<OptionSecurity> GetOptions(string tradePlaceId) => m_securities.GetOptions(tradePlaceId);
            /// <summary>
            /// Keeps the options at the place whose base security also passes GetSecurities with
            /// the same filter, type and exact flag.
            /// </summary>
            public IEnumerable<OptionSecurity> GetOptions(string filter, ActiveType activeType, string placeId, NewOptionsInfo newInfos = null, bool exactMatch = false)
                => GetOptions(placeId).Where(o => m_securities.GetSecurities(filter, activeType, placeId, exactMatch).Contains(o.BaseSecurity));
            public OptionSecurity GetOption(string baseActiveName) => m_securities.GetOption(baseActiveName);
            public IEnumerable<IDataSourceSecurity> SelectOptionStrikes(SecuritySelectorDelegate dlg) => m_securities.SelectOptionStrikes(dlg);
            /// <summary>
            /// Loads nothing; options come only from what is already in the collection.
            /// </summary>
            public void LoadOptions(IDataSourceSecurity baseSecurity) { }
        }

        public sealed class Manager : IDataSourceManager
        {
            public IDataSource Source;
            /// <summary>
            /// Returns the source only when the requested name matches it, and null otherwise.
            /// </summary>
            public Task<IDataSource> GetAsync(string name) => Task.FromResult(Source?.Name == name ? Source : null);
        }

        public static string NewFolder()
        {
            // A GUID in the name gives every call its own folder.
            var folder = Path.Combine(Path.GetTempPath(), "h8-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void J45_SecuritiesFile_Lookups_AndOptionChainThroughTheDataSourceManager()
        {
            var folder = NewFolder();
            var container = new ObjectContainer();
            var manager = new Manager();
            container.Register<IDataSourceManager>(manager);
            Locator.SetLocatorProvider(() => container);
            try
            {
                using (var first = new Source("H8Sec", folder))
                {
                    Assert.True(first.Initialize());
                    first.AddSecurity("SBER", 2);
                    first.Connect();
                    first.Disconnect();
                }
                // The securities file may be written compressed or plain, and either form is
                // accepted.
                Assert.True(File.Exists(Path.Combine(folder, "H8Sec", "Actives.xml.gz")) || File.Exists(Path.Combine(folder, "H8Sec", "Actives.xml")));

                using var src = new Source("H8Sec", folder);
                Assert.True(src.Initialize());
                manager.Source = src;
                // The padded id still resolves, so lookup by id ignores the surrounding spaces.
                var sber = src.GetSecurityById(" SBER ");
                Assert.Equal(0.01, sber.Tick);
                Assert.Same(sber, src.Securities.GetSecurityByFullName("SBER"));

                // A call option on the loaded share with a strike of 300; adding it makes it
                // findable by its full name.
                var call = new SecurityHelper { Id = "SBER-C300", FullName = "SBER Call 300", ActiveType = ActiveType.OptionCall, BaseSecurity = sber, TradePlace = sber.TradePlace, Strike = 300 };
                src.Securities.Add(call);
                Assert.Same(call, src.Securities.GetSecurityByFullName("SBER Call 300"));

                // OptionHelper finds the source by DataSourceName through the registered manager,
                // then the chain by the base id.
                var chain = OptionHelper.GetOption(new BaseData { DataSourceName = "H8Sec", SecurityId = "SBER" });
                Assert.Same(sber, chain.BaseSecurity);
                // Only the 300 strike passes the "above 200" selector.
                Assert.Equal(new[] { call }, chain.SelectOptionStrikes(s => s.Strike > 200));
            }
            finally
            {
                Locator.SetLocatorProvider(null);
                Directory.Delete(folder, true);
            }
        }

        private static readonly TradePlace Micex = new TradePlace("DS", "MICEX", "MICEX", true);
        private static readonly TradePlace Forts = new TradePlace("DS", "FORTS", "FORTS", true);

        private static SecurityHelper Sec(string id, TradePlace place, ActiveType type, string fullName = null, IDataSourceSecurity baseSec = null, int expMonth = 0) =>
            new SecurityHelper { Id = id, Name = id, FullName = fullName ?? id, TradePlace = place, ActiveType = type, BaseSecurity = baseSec, ExpirationDate = expMonth == 0 ? DateTime.MinValue : new DateTime(2030, expMonth, 15) };

        private static SecurityCollection Sample()
        {
            var col = new SecurityCollection { DebugCheck = true };
            col.Add(Sec("SBER", Micex, ActiveType.Share, "Sberbank"));
            col.Add(Sec("SBERP", Micex, ActiveType.PreferredShare, "Sberbank pref"));
            var si = Sec("Si", Forts, ActiveType.Futures, "USD/RUB", expMonth: 3);
            col.Add(si);
            col.Add(Sec("Si-C", Forts, ActiveType.OptionCall, "Si call", si, expMonth: 3));
            col.Add(Sec("Si-P", Forts, ActiveType.OptionPut, "Si put", si, expMonth: 6));
            col.Add(Sec("LONE-C", Forts, ActiveType.OptionCall)); // an option type without a base joins no chain
            return col;
        }

        /// <summary>
        /// A non-exact "SB" matches both share ids. Exact "sber" matches one id regardless of case,
        /// and exact "SBERBANK" matches one full name the same way. Type flags can be combined.
        /// Place FORTS with OptionCall also returns the base-less option, ahead of Si-C although it
        /// was added later. The MICEX place excludes every "si" match.
        /// </summary>
        [Theory]
        [InlineData("SB", ActiveType.All, null, false, "SBER,SBERP")]
        [InlineData("sber", ActiveType.All, null, true, "SBER")]
        [InlineData("SBERBANK", ActiveType.All, null, true, "SBER")]
        [InlineData(null, ActiveType.Share | ActiveType.PreferredShare, null, false, "SBER,SBERP")]
        [InlineData(null, ActiveType.OptionCall, "FORTS", false, "LONE-C,Si-C")]
        [InlineData("si", ActiveType.All, "MICEX", false, "")]
        public void J45_GetSecurities_ByTextTypeAndPlace(string filter, ActiveType type, string place, bool exact, string expected)
        {
            var found = Sample().GetSecurities(filter, type, place, exact).Select(x => x.Id);
            Assert.Equal(expected, string.Join(",", found));
        }

        [Fact]
        public void J45_RemoveReplaceExpirationsAndChains()
        {
            var col = Sample();
            var si = col.GetSecurityById("Si");
            // By place and type, only the future's March date is returned. By base security, the
            // option expirations of March and June are returned.
            Assert.Equal(new[] { new DateTime(2030, 3, 15) }, col.GetExpirations("FORTS", ActiveType.Futures));
            Assert.Equal(new[] { new DateTime(2030, 3, 15), new DateTime(2030, 6, 15) }, col.GetExpirations(si).OrderBy(d => d));

            // There is one chain at FORTS, built from the two options on the future; the base-less
            // option is not part of it.
            var chain = Assert.Single(col.GetOptions("FORTS"));
            Assert.Empty(col.GetOptions("MICEX"));
            Assert.Equal(new[] { "Si-C", "Si-P" }, chain.Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(new[] { "Si-P" }, col.SelectOptionStrikes(x => x.ActiveType == ActiveType.OptionPut).Select(x => x.Id));

            Assert.Same(col.GetSecurityById("SBER"), col.GetSecurityByFullName("Sberbank"));
            // Remove returns the removed security, returns null on a second call, and drops its
            // full name from the index.
            Assert.NotNull(col.Remove("SBER"));
            Assert.Null(col.Remove("SBER"));
            Assert.Null(col.GetSecurityByFullName("Sberbank"));
            // After this call, the id "SBER" resolves to the "SBERP" instance. Replacing with an
            // id that does not exist throws KeyNotFoundException.
            col.ReplaceWithNew("SBER", "SBERP");
            Assert.Equal("SBERP", col.GetSecurityById("SBER").Id);
            Assert.Throws<KeyNotFoundException>(() => col.ReplaceWithNew("X", "NONE"));

            // The count returned is one for the single chain. Clearing chains keeps the option
            // securities themselves: 6 added, 1 removed and 1 re-added under "SBER" leaves 6.
            Assert.Equal(1, col.ClearOptions());
            Assert.Null(col.GetOption("Si"));
            Assert.Equal(6, col.Count);
        }

        [Fact]
        public void J45_FullNameIndex_DropsAReplacedNameAndRemovesANamelessInstrument()
        {
            var col = Sample();
            Assert.NotNull(col.GetSecurityByFullName("Sberbank"));
            var renamed = Sec("SBER", Micex, ActiveType.Share, "Sberbank new");
            // Adding a security under an existing id replaces the entry and removes the old full
            // name from the index.
            col.Add(renamed);
            Assert.Null(col.GetSecurityByFullName("Sberbank"));
            Assert.Same(renamed, col.GetSecurityByFullName("Sberbank new"));

            // A security with no full name can still be added and then removed.
            col.Add(new SecurityHelper { Id = "NONAME", FullName = null, TradePlace = Micex, ActiveType = ActiveType.Share });
            Assert.NotNull(col.Remove("NONAME"));
        }
    }
}
