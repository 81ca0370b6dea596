/*
 * Builds an instrument cache from CSV lines of the form SecType;Symbol;Exchange[;Currency]. Run
 * gathers the distinct lines from every file and parses them into contracts. It then sends one
 * details request at a time, waiting for that request's end or error signal before filtering its
 * replies. The kept replies are written through IBSecurities and saved to the result folder. The
 * ContractDetails handler and the loop share the messages list under a lock, and the loop picks
 * each request's replies out of it by request id.
 */
using IBApi.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BraneTro.IBDataSource;
using BraneTro.Utils;

namespace IBUtils
{
    public class LoadContractDetails : LoaderBase
    {
        public void Run(string folderContracts, string folderResult)
        {
            if (!Directory.Exists(folderContracts))
            {
                Console.WriteLine("Not found folder '" + folderContracts + "'");
                return;
            }

            var files = Directory.GetFiles(folderContracts, "*.csv");
            // Duplicates are removed on the raw text, so "STK;ABC;NYSE" and "STK;ABC;NYSE " both
            // remain and are both requested.
            var fileLines = files
                .SelectMany(x => File.ReadAllLines(x))
                .Distinct()
                .ToArray();

            Console.WriteLine($"Files: {files.Length}.");
            Console.WriteLine($"Items in files: {fileLines.Length}.");

            Console.WriteLine();

            var parsedLines = ParseContracts(fileLines);

            var messages = new List<ContractDetailsMessage>();
            var result = new List<ContractDetailsMessage>();

            var resetEvent = new AutoResetEvent(false);
            var currentReqId = 0;

            var client = Create();
            client.ContractDetails += x => { lock (messages) messages.Add(x); };
            // Either the end of the current details request or an error with its id releases the
            // wait in the loop below; a late signal of an earlier, timed-out request does not.
            client.ContractDetailsEnd += x => { if (x == currentReqId) resetEvent.Set(); };
            client.Error += (id, errorCode, errorMsg, exception) =>
            {
                if (id <= 0 || id != currentReqId)
                    return;

                resetEvent.Set();
            };

            Connect(client);

            if (!client.ClientSocket.IsConnected())
            {
                Console.WriteLine("Fail connect to IB");
                return;
            }

            // Requests are sent one by one, because the single reset event can only signal one
            // outstanding request.
            foreach (var line in parsedLines)
            {
                var reqId = currentReqId = GetNextRequestId();
                client.ClientSocket.reqContractDetails(reqId, line.Contract);
                // The wait lasts at most 5 seconds and does not check whether it was signalled. On
                // a timeout the loop carries on with whatever replies have arrived, which may be
                // none.
                resetEvent.WaitOne(5000);

                // Replies for every request accumulate in one list, so this picks out only those
                // for the current id, under the lock the reader thread adds them with.
                List<ContractDetailsMessage> messagesAll;
                lock (messages)
                    messagesAll = messages.Where(x => x.RequestId == reqId).ToList();
                var msgs = FilterMessages(messagesAll);
                result.AddRange(msgs);

                Console.WriteLine($"Loaded: '{line.Line}': {msgs.Count}");

                Thread.Sleep(100);
            }

            Console.WriteLine();
            Console.WriteLine($"Loaded contracts: {result.Count}");

            WriteToCache(folderResult, result);
            client.ClientSocket.eDisconnect(true);

            Console.WriteLine("Saved in folder '" + folderResult + "'");
        }

        /// <summary>
        /// Keeps the original text line next to its contract so the progress output can echo the
        /// input.
        /// </summary>
        private class ParseItem
        {
            public string Line { get; set; }

            public IBApi.Contract Contract { get; set; }

            public ParseItem(string line, IBApi.Contract contract)
            {
                this.Line = line;
                this.Contract = contract;
            }
        }

        private IList<ParseItem> ParseContracts(IEnumerable<string> lines)
        {
            var result = new List<ParseItem>();

            foreach (var str in lines)
            {
                var parsed = str.Trim().Split(';');
                // Lines with fewer than three fields are skipped. With exactly three fields the
                // currency stays null, as in "STK;ABC;NYSE".
                if (parsed.Length < 3)
                    continue;

                var contract = new IBApi.Contract()
                {
                    SecType = parsed[0].Trim(),
                    Symbol = parsed[1].Trim(),
                    Exchange = parsed[2].Trim(),
                    Currency = parsed.Length > 3 ? parsed[3].Trim() : null,
                };

                result.Add(new ParseItem(str, contract));
            }

            return result;
        }

        private List<ContractDetailsMessage> FilterMessages(List<ContractDetailsMessage> messages)
        {
            if (messages.Count == 0)
                return new List<ContractDetailsMessage>();

            var first = messages.First();
            if (first.ContractDetails.Contract.SecType == "STK")
            {
                // For stocks, a single reply is kept, chosen by currency in this order: USD, then
                // EUR, then the first reply's own currency. For example, replies in CAD then USD
                // yield just the first USD one. Other security types keep every reply.
                var curs = new[] { "USD", "EUR", first.ContractDetails.Contract.Currency };
                foreach (var cur in curs)
                {
                    var msgsCur = messages.Where(x => x.ContractDetails.Contract.Currency == cur).ToList();
                    if (msgsCur.Count > 0)
                        return msgsCur.Take(1).ToList();
                }
            }

            return messages;
        }

        private void WriteToCache(string cacheFolder, IList<ContractDetailsMessage> messages)
        {
            var cache = new IBSecurities();

            foreach (var message in messages)
            {
                var contract = message.ContractDetails.Contract;
                // GetRealId builds the cache key from LocalSymbol, so the plain symbol is used
                // when that is missing.
                if (contract.LocalSymbol == null)
                {
                    contract.LocalSymbol = contract.Symbol;
                }

                var id = IBSecurity.GetRealId(contract);
                // The tick is MinTick scaled by PriceMagnifier. For example, 0.01 × 1 gives 0.01.
                var tick = message.ContractDetails.MinTick * message.ContractDetails.PriceMagnifier;
                var decimals = DoubleUtil.GetDecimalPlaces(tick);
                var longName = message.ContractDetails.LongName;
                // A missing or non-numeric multiplier leaves the value 0.
                int.TryParse(message.ContractDetails.Contract.Multiplier, out int multiplier);

                var security = cache.BeginUpdate(id);
                security.Contract = contract;
                security.Decimals = (byte)decimals;
                security.Tick = tick;
                security.Multiplier = multiplier;
                security.LongName = longName;
                cache.EndUpdate(id, security);
            }

            cache.Save(cacheFolder);
        }
    }
}
