/*
 * Checks the Analysis helpers against small hand-built inputs: clipboard JSON parsing, CSV import,
 * the two-close range test and the size of the facts summary. Context and Flat build the synthetic
 * chart that AnswerTests also reuses, so changing their shape changes what both files expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melbera;
using Xunit;

public class AnalysisTests
{
    // Hourly bars from 2026-01-01 UTC; each bar opens and closes at its value, one point either side.
    internal static ChartContext Context(params double[] closes)
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        return new ChartContext { kind = "melbera.context.v1", source = "TradingView", symbol = "BTCUSDT", interval = "1h", notes = "",
            bars = closes.Select((c, i) => new Bar { t = start.AddHours(i).ToString("o"), o = c, h = c + 1, l = c - 1, c = c, v = 10 }).ToList() };
    }
    /// <summary>
    /// Flat(28, 105, 106) gives 28 bars at 100 and then bars at 105 and 106, 30 in all; every flat
    /// bar spans 99 to 101.
    /// </summary>
    internal static double[] Flat(int count, params double[] tail) { return Enumerable.Repeat(100.0, count).Concat(tail).ToArray(); }

    [Fact]
    public void PasteRewritesEveryBarTimeAsUtcAndRefusesBadContexts()
    {
        // The three bars give their time as Unix seconds, Unix milliseconds and a plain date text.
        // 1767226500000 ms is 900 s after 1767225600, so it is expected back as 00:15 UTC. The
        // second bar has no v, so it must stay null rather than become 0.
        var ctx = Analysis.ParseClipboard(@"{""kind"":""melbera.context.v1"",""source"":""Binance Spot"",""symbol"":""ETHUSDT"",""interval"":""15m"",""notes"":""пробой"",""capturedAt"":""2026-01-02T00:00:00Z"",""bars"":[
            {""t"":""1767225600"",""o"":1,""h"":2,""l"":0.5,""c"":1.5,""v"":3},
            {""t"":""1767226500000"",""o"":1.5,""h"":2,""l"":1,""c"":1.8},
            {""t"":""2026-01-01 00:30"",""o"":1.8,""h"":2.2,""l"":1.7,""c"":2,""v"":0}]}");
        Assert.Equal(new[] { "2026-01-01T00:00:00.0000000Z", "2026-01-01T00:15:00.0000000Z", "2026-01-01T00:30:00.0000000Z" }, ctx.bars.Select(b => b.t));
        Assert.Equal("ETHUSDT", ctx.symbol); Assert.Null(ctx.bars[1].v);
        Assert.Throws<InvalidDataException>(() => Analysis.ParseClipboard(" "));
        // This context is expected to be refused; its only bar closes at 1.5, above its 1.2 high.
        Assert.Throws<InvalidDataException>(() => Analysis.ParseClipboard(@"{""kind"":""melbera.context.v1"",""source"":""TradingView"",""symbol"":""X"",""interval"":""1h"",""bars"":[{""t"":""1767225600"",""o"":1,""h"":1.2,""l"":0.5,""c"":1.5}]}"));
    }

    [Fact]
    public void ImportReadsSemicolonCsvWithCommaDecimalsAndRefusesMissingClose()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The file is semicolon-separated with comma decimals. The second row's empty Volume
            // must read as null. Its time text is kept as written, unlike paste, which rewrites
            // times to UTC.
            File.WriteAllText(path, "Date;Open;High;Low;Close;Volume\n2026-01-01 00:00;1,5;2,5;1,0;2,0;10\n2026-01-01 01:00;2,0;3,25;1,5;2,5;\n");
            var bars = Analysis.ReadCsv(path);
            Assert.Equal(2, bars.Count); Assert.Equal("2026-01-01 01:00", bars[1].t);
            Assert.Equal(new double?[] { 2.0, 3.25, 1.5, 2.5, null }, new[] { bars[1].o, bars[1].h, bars[1].l, bars[1].c, bars[1].v });
            Assert.Equal(10, bars[0].v);
            // The header has no close column, so reading must throw instead of returning bars.
            File.WriteAllText(path, "time,open,high,low,volume\n1767225600,1,2,0.5,3\n");
            Assert.Throws<InvalidDataException>(() => Analysis.ReadCsv(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RangeTestNeedsTwoCloses_BeyondThePrevious20BarRange()
    {
        // Only 19 flat bars come before the last two closes, fewer than the 20 the test needs, so
        // there is no result. In the next case, 95 falls back inside the 99 to 101 range, so again
        // there is none.
        Assert.Null(Context(Flat(19, 105, 106)).RangeTest());
        Assert.Null(Context(Flat(28, 105, 95)).RangeTest());
        // All 20 earlier bars are flat with a high of 101, so closes of 105 and 106 are both above
        // it. In the next case, closes of 95 and 94 are both below the low of 99.
        Assert.StartsWith("Два закрытия выше максимума предыдущих 20 свечей (101).", Context(Flat(28, 105, 106)).RangeTest());
        Assert.StartsWith("Два закрытия ниже минимума предыдущих 20 свечей (99).", Context(Flat(28, 95, 94)).RangeTest());
    }

    [Fact]
    public void FactsSummariseTheNewest24BarsInBaseAnd168InPro()
    {
        // The closes run from 100 to 299. The newest 24 bars start at index 176, so the first open
        // is 276. The newest 168 bars start at index 32, so the first open is 132.
        var ctx = Context(Enumerable.Range(0, 200).Select(i => 100.0 + i).ToArray());
        // The facts are serialized and read back, so the assertions see the dictionary shape a
        // JSON reader gets rather than the in-memory objects.
        Func<bool, Dictionary<string, object>> ohlcv = pro => (Dictionary<string, object>)Analysis.Json.Deserialize<Dictionary<string, object>>(Analysis.Json.Serialize(ctx.Facts(pro)))["ohlcv"];
        var based = ohlcv(false); var pro168 = ohlcv(true);
        Assert.Equal(24, based["count"]); Assert.Equal(276, Convert.ToDouble(based["firstOpen"])); Assert.Equal(6, ((System.Collections.ICollection)based["lastBars"]).Count);
        Assert.Equal(168, pro168["count"]); Assert.Equal(132, Convert.ToDouble(pro168["firstOpen"])); Assert.Equal(16, ((System.Collections.ICollection)pro168["lastBars"]).Count);
    }
}
