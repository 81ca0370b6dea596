/*
 * Stand-in replacement of the Interactive Brokers client API for this project (not the real
 * library). It talks to the IBGateway stand-in over TCP, one tab-separated text line per message:
 *   requests: DETAILS id secType symbol exchange currency | SCAN id scanCode instrument location rows
 *             | CANCELSCAN id
 *   replies:  DETAILS id <10 contract fields> | DETAILSEND id | SCAN id rank <10 contract fields>
 *             | SCANEND id | ERROR id code text
 *   contract fields: secType symbol exchange primaryExch currency localSymbol minTick magnifier
 *             multiplier longName (empty means null).
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using IBApi.Messages;

namespace IBApi
{
    public interface EReaderSignal
    {
        void issueSignal();
        void waitForSignal();
    }

    public class EReaderMonitorSignal : EReaderSignal
    {
        private readonly AutoResetEvent _event = new AutoResetEvent(false);
        public void issueSignal() => _event.Set();
        public void waitForSignal() => _event.WaitOne();
    }

    public class IBClient
    {
        public IBClient(EReaderSignal signal)
        {
            Signal = signal;
            ClientSocket = new EClientSocket(this, signal);
        }

        public int ClientId { get; set; }
        public EClientSocket ClientSocket { get; }
        public EReaderSignal Signal { get; }

        public event Action<int, int, string, Exception> Error;
        public event Action<ContractDetailsMessage> ContractDetails;
        public event Action<int> ContractDetailsEnd;
        public event Action<ScannerMessage> ScannerData;
        public event Action<int> ScannerDataEnd;

        internal void RaiseError(int id, int code, string text, Exception ex = null) => Error?.Invoke(id, code, text, ex);

        internal void Dispatch(string line)
        {
            var f = line.Split('\t');
            try
            {
                int id = int.Parse(f[1], CultureInfo.InvariantCulture);
                switch (f[0])
                {
                    case "DETAILS": ContractDetails?.Invoke(new ContractDetailsMessage(id, Details(f, 2))); break;
                    case "DETAILSEND": ContractDetailsEnd?.Invoke(id); break;
                    case "SCAN": ScannerData?.Invoke(new ScannerMessage(id, int.Parse(f[2], CultureInfo.InvariantCulture), Details(f, 3))); break;
                    case "SCANEND": ScannerDataEnd?.Invoke(id); break;
                    case "ERROR": RaiseError(id, int.Parse(f[2], CultureInfo.InvariantCulture), f[3]); break;
                    default: throw new FormatException("unknown verb");
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
                RaiseError(-1, 0, "Bad message from gateway: " + line, ex);
            }
        }

        private static ContractDetails Details(string[] f, int i)
        {
            string N(int k) => f[i + k] == "" ? null : f[i + k];
            return new ContractDetails
            {
                Contract = new Contract { SecType = N(0), Symbol = N(1), Exchange = N(2), PrimaryExch = N(3), Currency = N(4), LocalSymbol = N(5), Multiplier = N(8) },
                MinTick = double.Parse(f[i + 6], CultureInfo.InvariantCulture),
                PriceMagnifier = int.Parse(f[i + 7], CultureInfo.InvariantCulture),
                LongName = N(9),
            };
        }
    }

    public class EClientSocket
    {
        private readonly object _lock = new object();
        private readonly EReaderSignal _signal;
        private TcpClient _tcp;
        private StreamWriter _out;
        private volatile bool _connected;

        internal EClientSocket(IBClient client, EReaderSignal signal)
        {
            Client = client;
            _signal = signal;
        }

        internal IBClient Client { get; }
        internal StreamReader In { get; private set; }

        public bool IsConnected() => _connected;

        /// <summary>
        /// clientId is ignored and nothing is sent on connect in this stub, whereas the real client
        /// opens an API session with the gateway and passes it the client id.
        /// </summary>
        public void eConnect(string host, int port, int clientId)
        {
            try
            {
                _tcp = new TcpClient();
                _tcp.Connect(host, port);
                var stream = _tcp.GetStream();
                In = new StreamReader(stream);
                _out = new StreamWriter(stream) { NewLine = "\n" };
                _connected = true;
            }
            catch (SocketException ex)
            {
                _tcp.Dispose();
                Client.RaiseError(-1, 502, $"Couldn't connect to {host}:{port}", ex);
            }
        }

        public void eDisconnect(bool resetState = true)
        {
            Closed();
            _tcp?.Dispose();
        }

        internal void Closed()
        {
            _connected = false;
            _signal.issueSignal();
        }

        public void reqContractDetails(int reqId, Contract contract) =>
            Send(reqId, "DETAILS", reqId, contract.SecType, contract.Symbol, contract.Exchange, contract.Currency);

        /// <summary>
        /// Both option strings are ignored in this stub, whereas the real client sends the scanner
        /// options to the gateway together with the subscription request.
        /// </summary>
        public void reqScannerSubscription(int reqId, ScannerSubscription subscription, string scannerSubscriptionOptions, string scannerSubscriptionFilterOptions) =>
            Send(reqId, "SCAN", reqId, subscription.ScanCode, subscription.Instrument, subscription.LocationCode, subscription.NumberOfRows);

        public void cancelScannerSubscription(int reqId) => Send(reqId, "CANCELSCAN", reqId);

        private void Send(int reqId, params object[] fields)
        {
            var line = string.Join("\t", fields.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)?.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
            lock (_lock)
            {
                try
                {
                    if (!_connected)
                        throw new IOException("Not connected");
                    _out.WriteLine(line);
                    _out.Flush();
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Client.RaiseError(reqId, 504, "Not connected", ex);
                }
            }
        }
    }

    public class EReader
    {
        private readonly EClientSocket _socket;
        private readonly EReaderSignal _signal;
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();

        public EReader(EClientSocket socket, EReaderSignal signal)
        {
            _socket = socket;
            _signal = signal;
        }

        public void Start()
        {
            if (!_socket.IsConnected())
                return;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = _socket.In.ReadLine()) != null)
                    {
                        _queue.Enqueue(line);
                        _signal.issueSignal();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
                _socket.Closed();
            }) { IsBackground = true, Name = "EReader" }.Start();
        }

        public void processMsgs()
        {
            while (_queue.TryDequeue(out var line))
                _socket.Client.Dispatch(line);
        }
    }
}
