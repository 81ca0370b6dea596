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
            public void AddSecurity(string id, int decimals) => MakeSecurity(id, decimals);
            public SecurityCollection Securities => m_securities;
            public IEnumerable<OptionSecurity> GetOptions() => m_securities.GetOptions();
            public IEnumerable<OptionSecurity> GetOptions(string tradePlaceId) => m_securities.GetOptions(tradePlaceId);
            public IEnumerable<OptionSecurity> GetOptions(string filter, ActiveType activeType, string placeId, NewOptionsInfo newInfos = null, bool exactMatch = false)
                => GetOptions(placeId).Where(o => m_securities.GetSecurities(filter, activeType, placeId, exactMatch).Contains(o.BaseSecurity));
            public OptionSecurity GetOption(string baseActiveName) => m_securities.GetOption(baseActiveName);
            public IEnumerable<IDataSourceSecurity> SelectOptionStrikes(SecuritySelectorDelegate dlg) => m_securities.SelectOptionStrikes(dlg);
            public void LoadOptions(IDataSourceSecurity baseSecurity) { }
        }

        public sealed class Manager : IDataSourceManager
        {
            public IDataSource Source;
            public Task<IDataSource> GetAsync(string name) => Task.FromResult(Source?.Name == name ? Source : null);
        }

        public static string NewFolder()
        {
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
                Assert.True(File.Exists(Path.Combine(folder, "H8Sec", "Actives.xml.gz")) || File.Exists(Path.Combine(folder, "H8Sec", "Actives.xml")));

                using var src = new Source("H8Sec", folder);
                Assert.True(src.Initialize());
                manager.Source = src;
                var sber = src.GetSecurityById(" SBER ");
                Assert.Equal(0.01, sber.Tick);
                Assert.Same(sber, src.Securities.GetSecurityByFullName("SBER"));

                var call = new SecurityHelper { Id = "SBER-C300", FullName = "SBER Call 300", ActiveType = ActiveType.OptionCall, BaseSecurity = sber, TradePlace = sber.TradePlace, Strike = 300 };
                src.Securities.Add(call);
                Assert.Same(call, src.Securities.GetSecurityByFullName("SBER Call 300"));

                var chain = OptionHelper.GetOption(new BaseData { DataSourceName = "H8Sec", SecurityId = "SBER" });
                Assert.Same(sber, chain.BaseSecurity);
                Assert.Equal(new[] { call }, chain.SelectOptionStrikes(s => s.Strike > 200));
            }
            finally
            {
                Locator.SetLocatorProvider(null);
                Directory.Delete(folder, true);
            }
        }
    }
}
