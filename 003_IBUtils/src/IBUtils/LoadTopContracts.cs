/*
 * Runs a market scanner for a fixed list of instrument and location pairs, and writes the returned
 * contracts as one CSV file per location. Run subscribes to each scan in turn and blocks until the
 * ScannerDataEnd handler cancels that subscription and signals, or an error with a positive id
 * (a rejected scan, or no connection) signals. It then writes the collected rows
 * that carry the scan's request id. The output lines use the SecType;Symbol;Exchange layout that
 * the contract-details loader parses, with no currency field.
 */
using IBApi;
using IBApi.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace IBUtils
{
    public class LoadTopContracts : LoaderBase
    {
        public class ScanData
        {
            /// <summary>
            /// Every entry in the scan list uses this default scan code.
            /// </summary>
            public string ScanCode { get; set; } = "MOST_ACTIVE_AVG_USD";

            public string Instrument { get; set; }

            public string LocationCode { get; set; }

            public ScanData(string instrument, string locationCode)
            {
                this.Instrument = instrument;
                this.LocationCode = locationCode;
            }
        }

        /// <summary>
        /// Set by the scanner-end handler on the reader thread, and awaited by Run between scans.
        /// </summary>
        private AutoResetEvent _resetEvent = new AutoResetEvent(false);
        private IBClient m_client;
        private List<ScannerMessage> _listMessages;

        private List<ScanData> listScanData = new List<ScanData>()
        {
            new ScanData("STK", "STK.NYSE"),
            new ScanData("STK", "STK.AMEX"),
            new ScanData("STK", "STK.ARCA"),
            new ScanData("STK", "STK.NASDAQ"),
            new ScanData("STK", "STK.BATS"),

            new ScanData("STOCK.NA", "STK.NA"),
            new ScanData("STOCK.EU", "STK.EU"),
            new ScanData("STOCK.EU", "STK.EU.MOEX"),
            new ScanData("STOCK.HK", "STK.HK"),
            new ScanData("STOCK.ME", "STK.ME"),
        };

        public void Run(string folderResult)
        {
            if (!Directory.Exists(folderResult))
                Directory.CreateDirectory(folderResult);

            _listMessages = new List<ScannerMessage>();
            m_client = Create();
            m_client.ScannerData += Client_ScannerData;
            m_client.ScannerDataEnd += Client_ScannerDataEnd;
            m_client.Error += (id, errorCode, errorMsg, exception) =>
            {
                if (id > 0)
                    _resetEvent.Set();
            };

            Connect(m_client);

            foreach (var scanData in listScanData)
            {
                Console.WriteLine("Load: " + scanData.ScanCode + " " + scanData.LocationCode);

                // Each scan asks for up to 100 rows.
                var req = new ScannerSubscription()
                {
                    ScanCode = scanData.ScanCode,
                    Instrument = scanData.Instrument,
                    LocationCode = scanData.LocationCode,
                    NumberOfRows = 100
                };

                var reqId = GetNextRequestId();
                m_client.ClientSocket.reqScannerSubscription(reqId, req, string.Empty, string.Empty);

                // This waits without a timeout, so Run stops here until the scan reports its end
                // or an error.
                _resetEvent.WaitOne();

                // Each file is named after its location code, for example
                // top_contracts/STK.NYSE.csv. A scan that returns no rows still gets an empty
                // file.
                var fileName = Path.Combine(folderResult, scanData.LocationCode + ".csv");
                var messagesReq = _listMessages.Where(x => x.RequestId == reqId).ToList();
                WriteFile(fileName, messagesReq);

                Thread.Sleep(100);
            }

            m_client.ClientSocket.eDisconnect(true);
        }

        private void WriteFile(string fileName, IList<ScannerMessage> messages)
        {
            var strs = messages.Select(x =>
            {
                var c = x.ContractDetails.Contract;
                return string.Join(";", c.SecType, c.Symbol, c.Exchange);
            });
            File.WriteAllLines(fileName, strs);
        }

        private void Client_ScannerData(ScannerMessage args)
        {
            _listMessages.Add(args);
        }

        private void Client_ScannerDataEnd(int reqId)
        {
            // The subscription is cancelled once its data is complete, and only then is Run
            // released.
            m_client.ClientSocket.cancelScannerSubscription(reqId);
            _resetEvent.Set();
        }
    }
}
