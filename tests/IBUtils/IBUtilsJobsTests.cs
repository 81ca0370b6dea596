/*
 * Runs LoadContractDetails and LoadTopContracts against a GatewayServer that serves a contracts
 * file written for each test in a temporary folder, then reads the results back through
 * IBSecurities or as plain text files. The constructor gives each test a fresh folder and a
 * started server, and Dispose stops the server and deletes the folder. Two tests stop the server.
 * One checks that LoadTopContracts returns in time with empty files; in the other, a bare
 * TcpListener on the same loopback port sends a late end marker for a timed-out request. Running
 * in the Gateway collection keeps tests that share the port from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BraneTro.IBDataSource;
using IBGateway;
using IBUtils;
using Xunit;

namespace BraneTro.Tests
{
    /// <summary>
    /// Runs the loaders against the gateway stand-in on 127.0.0.1:7496 over a contracts file of
    /// the test's own.
    /// </summary>
    [Collection("Gateway")]
    public class IBUtilsJobsTests : IDisposable
    {
        private readonly string m_dir = Directory.CreateTempSubdirectory("ibutils").FullName;
        private readonly GatewayServer m_gateway;

        public IBUtilsJobsTests()
        {
            var contracts = Path.Combine(m_dir, "contracts.csv");
            // One symbol appears as two share rows in different currencies, and one future appears
            // as two contract months with different volumes.
            File.WriteAllLines(contracts, new[]
            {
                "SecType;Symbol;Exchange;PrimaryExch;Currency;LocalSymbol;MinTick;PriceMagnifier;Multiplier;LongName;Volume;Locations",
                "STK;SHOP;SMART;TSE;CAD;SHOP;0.01;1;;SHOPIFY CAD;300;STK.NA",
                "STK;SHOP;SMART;NYSE;USD;SHOP;0.01;1;;SHOPIFY USD;900;STK.NA STK.NYSE",
                "STK;AAPL;SMART;NASDAQ;USD;AAPL;0.01;1;;APPLE;5000;STK.NA",
                "FUT;ES;CME;CME;USD;ESH6;0.025;10;50;E-MINI;100;FUT.US",
                "FUT;ES;CME;CME;USD;ESM6;0.025;10;50;E-MINI;10;FUT.US",
            });
            m_gateway = new GatewayServer(contracts);
            m_gateway.Start();
        }

        public void Dispose()
        {
            m_gateway.Dispose();
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void J01_LoadContractDetails_WritesOneStockPerSymbolAndEveryFuture()
        {
            var input = Directory.CreateDirectory(Path.Combine(m_dir, "in")).FullName;
            // The input holds a share, a future, an unknown symbol and a share line without an
            // exchange, and b.csv repeats the share.
            File.WriteAllLines(Path.Combine(input, "a.csv"), new[] { "STK;SHOP;SMART", "FUT;ES;CME", "STK;NOPE;SMART;USD", "STK;SHOP" });
            File.WriteAllLines(Path.Combine(input, "b.csv"), new[] { "STK;SHOP;SMART" });
            var output = Path.Combine(m_dir, "out");

            new LoadContractDetails().Run(input, output);

            var cache = new IBSecurities();
            cache.Load(output);
            // The output holds both future months and only the USD row of the doubled share
            // symbol; the unknown symbol yields nothing.
            Assert.Equal(new[] { "ESH6:CME:USD", "ESM6:CME:USD", "SHOP:SMART:USD" }, cache.Select(x => x.Id).OrderBy(x => x));
            Assert.Equal("SHOPIFY USD", cache.Find("SHOP:SMART:USD").LongName);
            var future = cache.Find("ESM6:CME:USD");
            // 0.25 matches the row's MinTick of 0.025 times its PriceMagnifier of 10, and two
            // decimals follow from that tick.
            Assert.Equal(0.25, future.Tick, 10);
            Assert.Equal(2, future.Decimals);
            Assert.Equal(50, future.Multiplier);
            // The share row's Multiplier field is empty, and it comes back as zero.
            Assert.Equal(0, cache.Find("SHOP:SMART:USD").Multiplier);
        }

        [Fact]
        public void J02_LoadTopContracts_WritesRankedRowsPerLocation()
        {
            var folder = Path.Combine(m_dir, "top");

            new LoadTopContracts().Run(folder);

            // Rows are ranked by volume within each location: the 5000-volume row comes first,
            // then the 900 and 300 rows of the doubled symbol. STK.NYSE gets only the 900 row.
            Assert.Equal(new[] { "STK;AAPL;SMART", "STK;SHOP;SMART", "STK;SHOP;SMART" }, File.ReadAllLines(Path.Combine(folder, "STK.NA.csv")));
            Assert.Equal(new[] { "STK;SHOP;SMART" }, File.ReadAllLines(Path.Combine(folder, "STK.NYSE.csv")));
            // A file is written for STK.EU even though no contract lists that location.
            Assert.Empty(File.ReadAllLines(Path.Combine(folder, "STK.EU.csv")));
        }

        [Fact]
        public void J02_LoadTopContracts_WithoutGateway_ReturnsWithEmptyFiles()
        {
            m_gateway.Stop();
            var folder = Path.Combine(m_dir, "top");

            // Run is wrapped in a task with a 20-second wait, so a hang fails the test instead of
            // blocking it.
            Assert.True(Task.Run(() => new LoadTopContracts().Run(folder)).Wait(TimeSpan.FromSeconds(20)));
            Assert.Empty(File.ReadAllLines(Path.Combine(folder, "STK.NA.csv")));
        }

        [Fact]
        public void J01_LoadContractDetails_LateEndOfTimedOutRequestDoesNotEndTheNext()
        {
            m_gateway.Stop();
            var input = Directory.CreateDirectory(Path.Combine(m_dir, "in")).FullName;
            File.WriteAllLines(Path.Combine(input, "a.csv"), new[] { "STK;SLOW;SMART", "STK;AAPL;SMART" });
            var listener = new TcpListener(IPAddress.Loopback, 7496);
            listener.Start();
            var gateway = Task.Run(() =>
            {
                using var client = listener.AcceptTcpClient();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                // The request id is the second tab-separated field of each request line.
                var first = reader.ReadLine().Split('\t')[1];
                var second = reader.ReadLine().Split('\t')[1];
                // The first request is ended at once with no details. Since both requests were
                // read first, this end marker reaches the loader after it has moved on to the
                // second request.
                writer.WriteLine("DETAILSEND\t" + first);
                Thread.Sleep(500);
                writer.WriteLine($"DETAILS\t{second}\tSTK\tAAPL\tSMART\tNASDAQ\tUSD\tAAPL\t0.01\t1\t\tAPPLE");
                writer.WriteLine("DETAILSEND\t" + second);
                // Waits for one more line or for the connection to close, so the socket stays open
                // until the loader is done.
                reader.ReadLine();
            });
            var output = Path.Combine(m_dir, "out");

            new LoadContractDetails().Run(input, output);
            listener.Stop();

            var cache = new IBSecurities();
            cache.Load(output);
            // Only the second contract is written, which shows that the late end marker for the
            // first request did not close the second.
            Assert.Equal(new[] { "AAPL:SMART:USD" }, cache.Select(x => x.Id));
        }
    }
}
