/*
 * Stand-in for the Interactive Brokers gateway for this project (not the real gateway). It serves
 * the contracts of a CSV file on 127.0.0.1 to the IBApi stand-in, one tab-separated line per
 * message (the protocol is described in stubs/IBApi/Client.cs).
 *
 * Contracts file: ';'-separated, '#' lines and blank lines skipped, the first other line is a
 * header, then one row per contract:
 *   SecType;Symbol;Exchange;PrimaryExch;Currency;LocalSymbol;MinTick;PriceMagnifier;Multiplier;LongName;Volume;Locations
 * MinTick and Volume use '.' decimals; Locations is a space- or comma-separated list of scanner
 * location codes (e.g. "STK.US.MAJOR STK.NASDAQ").
 *
 * DETAILS: every row matching the request's non-empty secType, symbol, exchange (row Exchange or
 * PrimaryExch) and currency, case-insensitive, then DETAILSEND; no match gives ERROR id 200.
 * SCAN: rows listing the location code whose SecType matches the instrument (the part before the
 * first '.', with "STOCK" meaning STK; empty matches all), by volume descending, at most the row
 * count (all when not positive), ranked from 0, then SCANEND. CANCELSCAN has no reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IBGateway
{
    public class GatewayServer : IDisposable
    {
        private record Row(string[] Fields, double Volume, string[] Locations);

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly TcpListener _listener;

        public GatewayServer(string contractsFile, int port = 7496)
        {
            var lines = File.ReadAllLines(contractsFile).Where(x => x.Trim() != "" && !x.TrimStart().StartsWith("#")).Skip(1);
            foreach (var line in lines)
            {
                var f = line.Split(';').Select(x => x.Trim().Replace('\t', ' ')).ToArray();
                if (f.Length < 11)
                    throw new FormatException($"{contractsFile}: fewer than 11 fields in '{line}'");
                double.Parse(f[6], Inv);
                int.Parse(f[7], Inv);
                var locations = f.Length > 11 ? f[11].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                _rows.Add(new Row(f.Take(10).ToArray(), double.Parse(f[10], Inv), locations));
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Count => _rows.Count;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        lock (_clients) _clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
            }) { IsBackground = true, Name = "IBGateway accept" }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(x => x.Dispose());
                _clients.Clear();
            }
        }

        public void Dispose() => Stop();

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        foreach (var reply in Handle(line))
                            writer.WriteLine(reply);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            lock (_clients) _clients.Remove(client);
        }

        /// <summary>Answers one request line with its reply lines.</summary>
        public IEnumerable<string> Handle(string line)
        {
            var f = line.Split('\t');
            string F(int i) => i < f.Length ? f[i].Trim() : "";
            bool M(string wanted, string value) => wanted == "" || string.Equals(wanted, value, StringComparison.OrdinalIgnoreCase);
            var id = F(1);
            switch (F(0))
            {
                case "DETAILS":
                    var hits = _rows.Where(r => M(F(2), r.Fields[0]) && M(F(3), r.Fields[1])
                        && (M(F(4), r.Fields[2]) || M(F(4), r.Fields[3])) && M(F(5), r.Fields[4])).ToList();
                    if (hits.Count == 0)
                        return new[] { $"ERROR\t{id}\t200\tNo security definition has been found for the request" };
                    return hits.Select(r => $"DETAILS\t{id}\t" + string.Join("\t", r.Fields)).Append($"DETAILSEND\t{id}");
                case "SCAN":
                    var type = F(3).Split('.')[0];
                    type = type.Equals("STOCK", StringComparison.OrdinalIgnoreCase) ? "STK" : type;
                    var count = int.TryParse(F(5), out var n) && n > 0 ? n : int.MaxValue;
                    return _rows.Where(r => r.Locations.Contains(F(4), StringComparer.OrdinalIgnoreCase) && M(type, r.Fields[0]))
                        .OrderByDescending(r => r.Volume).Take(count)
                        .Select((r, rank) => $"SCAN\t{id}\t{rank}\t" + string.Join("\t", r.Fields)).Append($"SCANEND\t{id}");
                case "CANCELSCAN":
                    return new string[0];
                default:
                    return new[] { $"ERROR\t-1\t321\tUnknown request: {F(0)}" };
            }
        }
    }
}
