// Builds one-minute bars from a few trades and compresses them into five-minute bars.
using System;
using System.Globalization;
using System.Linq;
using BraneTro.DataSource;

var start = new DateTime(2024, 3, 4, 10, 0, 0);
var trades = Enumerable.Range(0, 30).Select(i => new Trade
{
    TradeNo = i + 1,
    Date = start.AddSeconds(i * 25),
    Price = 100 + Math.Round(Math.Sin(i / 3.0) * 2, 2),
    Quantity = 1 + i % 4,
}).ToList();

// Each trade becomes a one-tick bar stamped with its minute; CompressTo merges the ticks of each minute.
var ticks = trades.Select(t => t.ToBar(Interval.M1)).ToList();
var oneMinute = BarUtils.CompressTo(ticks, Interval.M1, Interval.TICKS);
var fiveMinutes = BarUtils.CompressTo(oneMinute, new Interval(5, DataIntervals.MINUTE), Interval.M1);

Print("1M", oneMinute);
Print("5M", fiveMinutes);

static void Print(string title, System.Collections.Generic.IEnumerable<IDataBar> bars)
{
    Console.WriteLine($"{title} bars:");
    foreach (var b in bars)
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0:HH:mm}  O={1} H={2} L={3} C={4} V={5} ticks={6}",
            b.Date, b.Open, b.High, b.Low, b.Close, b.Volume, b.TicksCount));
}
