// The jobs of the indicator, run as the platform runs it with the chart of stubs/ (behind the licence check),
// checked against what the chart shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.GalveVan;
using SharpDX;
using Xunit;

/// <summary>
/// Every test makes its own chart or indicator, so the only objects shared between tests are the
/// static Brushes.
/// </summary>
public class VolumeProfileCompositeTests
{
    [Fact]
    public void HistoryIsSpreadOverLevelsRoundedToTheTick()
    {
        // With a 0.25 tick the first bar's range, 100.1 to 100.4, covers the levels 100.0, 100.25
        // and 100.5, and its 300 goes 100 to each.
        var chart = new ChartControl(0.25);
        chart.Bars.Add(100.4, 100.1, 100.2, 300);
        chart.Bars.Add(100.25, 100.25, 100.25, 150);
        var profile = Profile(Run(chart));
        Assert.Equal(new[] { 100.0, 100.25, 100.5 }, profile.Keys.OrderBy(p => p));
        // 100 + 150 at 100.25 is the widest: the panel's 500 / Scale Factor 5.
        Assert.Equal(100, profile[100.25], 3);
        // Each outer level holds 100 of the widest level's 250, so 100 × 100 / 250 = 40.
        Assert.Equal(40, profile[100.0], 3);
        Assert.Equal(40, profile[100.5], 3);
    }

    [Fact]
    public void LegacyBinningStepsUpFromTheLow()
    {
        var chart = new ChartControl(0.25);
        chart.Bars.Add(100.4, 100.1, 100.2, 300);
        // Legacy binning starts at the low, 100.1, and steps by the tick to 100.35; the next step,
        // 100.6, is above the high of 100.4, so the 300 lands on two equal levels, both as wide as
        // the widest.
        var profile = Profile(Run(chart, i => i.PriceBinningMode = CSVolumeProfileComposite.PriceBinningModeOption.Legacy));
        Assert.Equal(new[] { 100.1, 100.35 }, profile.Keys.OrderBy(p => p));
        Assert.All(profile.Values, width => Assert.Equal(100, width, 3));
    }

    // History: 100 at 100.00. OnEachTick adds each trade at its price, the first realtime bar's volume once;
    // OnBarClose spreads the closed bar's 30 over 100.25 and 100.50, and not the open bar.
    [Theory]
    [InlineData(Calculate.OnEachTick, 107, 15, 20)]
    [InlineData(Calculate.OnBarClose, 100, 15, 15)]
    public void RealtimeTradesAddTheirVolume(Calculate calculate, double at100, double at100_25, double at100_5)
    {
        // Trades are (bar, price, volume): bar 0 opens a realtime bar after the history's one, and
        // the switch to bar 1 opens another, which is when the stub updates the closed bar under
        // OnBarClose.
        var profile = Profile(Run(Chart(100), i => i.Calculate = calculate,
            new[] { 0, 100.25, 10 }, new[] { 0, 100.5, 20 }, new[] { 1, 100.25, 5 }, new[] { 1, 100.0, 7 }));
        // 100.00 is the widest level in both cases, so it gets the full 100 and each other level
        // gets 100 × its volume / 100.00's volume, such as 100 × 15 / 107 ≈ 14.02 for 100.25 under
        // OnEachTick.
        Assert.Equal(100, profile[100], 3);
        Assert.Equal(100 * at100_25 / at100, profile[100.25], 3);
        Assert.Equal(100 * at100_5 / at100, profile[100.5], 3);
    }

    [Fact]
    public void VpocLineIsAtTheLevelWithMostVolume()
    {
        var chart = Run(Chart(10, 30, 20));
        var vpoc = Assert.Single(chart.RenderTarget.Lines, line => Is(line.Color, Brushes.Red));
        Assert.Equal(100.25, Price(chart, vpoc.Start.Y));
        // The VPOC line spans the whole 500-wide panel; this check reads the brush's Opacity,
        // while the HVN and LVN checks below read the colour's Alpha, and the example program
        // multiplies the two.
        Assert.Equal((0, 500, 0.8f, 2), (vpoc.Start.X, vpoc.End.X, vpoc.Opacity, vpoc.Width));
    }

    // HVNs at 100.25 and 101.00; of the LVNs 100.50 and 100.75, with no HVN between them, the lower volume stays.
    [Fact]
    public void HvnAndLvnLinesAfterFiltering()
    {
        // Prices run from 100.00 to 101.25 a tick apart, so the two 50s sit at 100.25 and 101.00.
        var chart = Run(Chart(10, 50, 12, 10, 50, 10));
        Assert.Equal(new[] { 100.25, 101 }, Lines(chart, Brushes.Goldenrod));
        Assert.Equal(new[] { 100, 100.75, 101.25 }, Lines(chart, Brushes.Cyan));
        // Lines other than the VPOC's carry their 0.5 opacity in the colour's alpha and are 2
        // wide.
        Assert.All(chart.RenderTarget.Lines.Where(line => !Is(line.Color, Brushes.Red)), line => Assert.Equal((0.5f, 2f), (line.Color.Alpha, line.Width)));
    }

    [Theory]
    // No HVN: every LVN is reduced to the one with least volume.
    [InlineData(new double[] { 10, 12, 8, 12, 10 }, 10, 1, new double[0], new[] { 100.5 })]
    // Three HVNs between two LVNs, two allowed: the one with most volume and the one farthest from it.
    [InlineData(new double[] { 5, 60, 58, 55, 5 }, 0.5, 2, new[] { 100.25, 100.75 }, new[] { 100, 101.0 })]
    // A flat profile has neither.
    [InlineData(new double[] { 10, 10, 10 }, 1, 1, new double[0], new double[0])]
    public void NodeFilteringRules(double[] volumes, double hvnThreshold, int maxHvns, double[] hvns, double[] lvns)
    {
        // The settings are made before Start, so the filtering sees them from the first bar.
        var chart = Run(Chart(volumes), i => { i.ZThresholdHVN = hvnThreshold; i.MaxHVNsBetweenLVNs = maxHvns; });
        // In the second case 100.75 is two ticks from 100.25 and 100.50 only one, so 100.50 is the
        // HVN dropped.
        Assert.Equal(hvns, Lines(chart, Brushes.Goldenrod));
        Assert.Equal(lvns, Lines(chart, Brushes.Cyan));
    }

    // 40 at 100.75 and 30 at 100.25 reach 68% of 95: the 5 at 100.50 between them is in the value area too.
    [Fact]
    public void ValueAreaLevelsAreDrawnInItsColour()
    {
        // 95 × 0.68 = 64.6, which 40 + 30 = 70 passes; the 10s at 100.00 and 101.00 stay outside.
        var chart = Run(Chart(10, 30, 5, 40, 10), i => i.ValueAreaColor = Brushes.Goldenrod);
        var inArea = chart.RenderTarget.Rectangles.Where(bar => Is(bar.Color, Brushes.Goldenrod)).ToList();
        Assert.Equal(new[] { 100.25, 100.5, 100.75 }, inArea.Select(bar => Price(chart, bar.Rectangle.Y)).OrderBy(p => p));
        Assert.All(inArea, bar => Assert.Equal(0.8f, bar.Color.Alpha));
        // Every other bar must be DodgerBlue at alpha 0.5, with no setting changed but the value
        // area colour.
        Assert.All(chart.RenderTarget.Rectangles.Except(inArea), bar => Assert.Equal((true, 0.5f), (Is(bar.Color, Brushes.DodgerBlue), bar.Color.Alpha)));

        // The chart is drawn again and again while trades come in at new prices.
        var live = Run(Chart(10), trades: new[] { 1, 100.25, 1.0 });
        // The worker's trades all stay on bar 1, each at a new price from 100.50 up to 849.75,
        // while the main thread renders; the test passes only if no Render throws and
        // trading.Wait(), which rethrows the worker's exception, does not.
        var trading = Task.Run(() => { for (int i = 2; i < 3000; i++) live.Trade(1, 100 + 0.25 * i, 1); });
        while (!trading.IsCompleted)
            live.Render(500, 400);
        trading.Wait();
    }

    [Fact]
    public void DisplaySideAndEnableSwitches()
    {
        // The VPOC line stays while the value area is on.
        var right = Run(Chart(10, 30, 20), i => i.EnableVPOC = i.EnableLVN = false);
        // On the default side each bar's right edge, X + Width, is the panel's 500.
        Assert.All(right.RenderTarget.Rectangles, bar => Assert.Equal(500, bar.Rectangle.Right, 3));
        Assert.Equal(new[] { 100.25 }, Lines(right, Brushes.Red));
        Assert.Equal(2, right.RenderTarget.Lines.Count);

        var left = Run(Chart(10, 30, 20), i =>
        {
            i.ProfileDisplaySide = CSVolumeProfileComposite.ProfileDisplaySideOption.Left;
            i.EnableVPOC = i.EnableValueArea = i.EnableHVN = false;
        });
        // On the left side every bar starts at the panel's edge, X = 0.
        Assert.All(left.RenderTarget.Rectangles, bar => Assert.Equal(0, bar.Rectangle.X));
        Assert.Equal(new[] { 100, 100.5 }, Lines(left, Brushes.Cyan));
        // With VPOC and the value area both off no red line is left: the two lines are the LVNs at
        // the ends, 100.00 and 100.50.
        Assert.Equal(2, left.RenderTarget.Lines.Count);
    }

    [Fact]
    public void BrushesAreMadeAgainForANewRenderTargetAndLetGoAtTheEnd()
    {
        var chart = Run(Chart(10, 30, 20));
        var first = chart.RenderTarget.Rectangles[0].Brush;
        // Render makes a new RenderTarget and calls OnRenderTargetChanged before OnRender; by the
        // time it returns the old drawing's brush must be disposed and the new one's must not.
        chart.Render(500, 400);
        Assert.True(first.IsDisposed);
        Assert.False(chart.RenderTarget.Rectangles[0].Brush.IsDisposed);
        chart.Terminate();
        // Terminate moves the indicator to State.Terminated, after which every brush of the last
        // drawing, bars' and lines' alike, must be disposed.
        Assert.All(chart.RenderTarget.Rectangles.Select(bar => bar.Brush).Concat(chart.RenderTarget.Lines.Select(line => line.Brush)), brush => Assert.True(brush.IsDisposed));
    }

    [Fact]
    public void OnPriceChangeIsRefusedOnTheChart()
    {
        // The trade starts a realtime bar, which the stub counts as a price change, so OnBarUpdate
        // runs under OnPriceChange; the indicator must then show only its message and draw no bar,
        // the history's included.
        var chart = Run(Chart(10, 30, 20), i => i.Calculate = Calculate.OnPriceChange, new[] { 0, 100.25, 5 });
        Assert.Equal(("Composite Volume Profile: OnPriceChange calculation method is not supported.", TextPosition.TopLeft), Assert.Single(chart.FixedTexts.Values));
        Assert.Empty(chart.RenderTarget.Rectangles);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var indicator = new CSVolumeProfileComposite
        {
            ProfileColor = Brushes.Red, VPOCLineColor = Brushes.Cyan, HVNLineColor = Brushes.DodgerBlue, LVNLineColor = Brushes.Goldenrod, ValueAreaColor = Brushes.Red,
            ProfileOpacityPercentage = 30, VPOCLineOpacityPercentage = 40, HVNLineOpacityPercentage = 60, LVNLineOpacityPercentage = 70, ValueAreaOpacityPercentage = 90,
        };
        var serializer = new XmlSerializer(typeof(CSVolumeProfileComposite));
        var xml = new StringWriter();
        serializer.Serialize(xml, indicator);
        var loaded = (CSVolumeProfileComposite)serializer.Deserialize(new StringReader(xml.ToString()));

        // Colours are read back as Color structs, which compare by their four bytes, so the check
        // does not depend on which brush objects loading makes.
        Func<CSVolumeProfileComposite, object[]> settings = i => new object[]
        {
            Colour(i.ProfileColor), Colour(i.VPOCLineColor), Colour(i.HVNLineColor), Colour(i.LVNLineColor), Colour(i.ValueAreaColor),
            i.ProfileOpacityPercentage, i.VPOCLineOpacityPercentage, i.HVNLineOpacityPercentage, i.LVNLineOpacityPercentage, i.ValueAreaOpacityPercentage,
        };
        Assert.Equal(new object[] { Brushes.Red.Color, Brushes.Cyan.Color, Brushes.DodgerBlue.Color, Brushes.Goldenrod.Color, Brushes.Red.Color, 30, 40, 60, 70, 90 }, settings(loaded));
    }

    [Fact]
    public void AnUnlicensedIndicatorIsRefused()
    {
        // The stub's licence check refuses every indicator, so Add always throws; the message must
        // carry the four strings the indicator passed to VendorLicense.
        var refusal = Assert.Throws<UnauthorizedAccessException>(() => Chart(10).Add(new CSVolumeProfileComposite()));
        foreach (var named in new[] { "VolumeProfileComposite", "GalveVan", "www.galvevan.example", "support@galvevan.example" })
            Assert.Contains(named, refusal.Message);
    }

    // The README's example on its sample files, begun behind the licence check.
    [Fact]
    public void ExampleShowsTheProfileAndItsLines()
    {
        // With two arguments and no tick size Open uses a 0.25 tick; the CSV paths are relative to
        // the working directory, and Start stands in for Add, whose licence check would throw.
        var (chart, trades) = Program.Open(new[] { "bars.csv", "trades.csv" });
        chart.Start(new CSVolumeProfileComposite());
        var shown = Program.Show(chart, trades).ToList();
        // On Show's 800-wide panel this bar is 160 wide and starts at 640, so its right edge is
        // the panel's 800; it shares 102.50 with the red VPOC line.
        Assert.Contains("profile 102.50 x 640 width 160 colour #1E90FF opacity 0.8", shown);
        Assert.Contains("line 102.50 colour #FF0000 opacity 0.8 width 2", shown);
        Assert.Contains("line 102.50 colour #DAA520 opacity 0.5 width 2", shown);
        Assert.Contains("line 101.00 colour #00FFFF opacity 0.5 width 2", shown);
    }

    // A chart of one-price bars at 100.00, 100.25, ... with these volumes.
    private static ChartControl Chart(params double[] volumes)
    {
        // Each bar's high, low and close are one price, 100.00 for i = 0, so all its volume falls
        // on that one level.
        var chart = new ChartControl(0.25);
        for (int i = 0; i < volumes.Length; i++)
            chart.Bars.Add(100 + 0.25 * i, 100 + 0.25 * i, 100 + 0.25 * i, volumes[i]);
        return chart;
    }

    // The platform's steps behind the licence check: the indicator with these settings runs the history, then
    // the trades (bar, price, volume), and is drawn on a panel 500 wide.
    private static ChartControl Run(ChartControl chart, Action<CSVolumeProfileComposite> settings = null, params double[][] trades)
    {
        // The constructor has run SetDefaults, so the settings made next override the defaults and
        // are in place when Start runs Configure.
        var indicator = new CSVolumeProfileComposite();
        settings?.Invoke(indicator);
        chart.Start(indicator);
        foreach (var trade in trades)
            chart.Trade((int)trade[0], trade[1], trade[2]);
        // The expected bar widths and line ends in these tests are worked out for this 500-wide
        // panel.
        chart.Render(500, 400);
        return chart;
    }

    /// <summary>
    /// Rounding to 6 places absorbs the error of turning a float y back into a price, so levels
    /// such as 100.25 compare exactly.
    /// </summary>
    private static double Price(ChartControl chart, float y) => Math.Round(chart.ChartScale.GetValueByY(y), 6);

    /// <summary>
    /// ToDictionary throws on a repeated key, so two bars drawn at one level fail the test.
    /// </summary>
    private static Dictionary<double, float> Profile(ChartControl chart) => chart.RenderTarget.Rectangles.ToDictionary(bar => Price(chart, bar.Rectangle.Y), bar => bar.Rectangle.Width);

    private static double[] Lines(ChartControl chart, SolidColorBrush colour) => chart.RenderTarget.Lines.Where(line => Is(line.Color, colour)).Select(line => Price(chart, line.Start.Y)).OrderBy(p => p).ToArray();

    /// <summary>
    /// Only red, green and blue are compared, since opacity may be carried in alpha; each is the
    /// same byte / 255f that ToDxBrush computes, so exact float equality holds for brushes it made.
    /// </summary>
    private static bool Is(Color4 drawn, SolidColorBrush colour) => drawn.Red == colour.Color.R / 255f && drawn.Green == colour.Color.G / 255f && drawn.Blue == colour.Color.B / 255f;

    private static System.Windows.Media.Color Colour(System.Windows.Media.Brush brush) => ((SolidColorBrush)brush).Color;
}
