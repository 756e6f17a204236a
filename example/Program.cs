// Does NinjaTrader's part with the chart of stubs/: puts the indicator on a chart of the bars file's history,
// plays the trades file's trades in realtime, renders, and prints what the chart shows.
// Usage: Example BARS.csv [TRADES.csv] [TICK_SIZE]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.GalveVan;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            var (chart, trades) = Open(args);
            // Add checks the licence first and throws when it is refused; the catch below turns
            // that into the message and exit code 1.
            chart.Add(new CSVolumeProfileComposite());
            foreach (var line in Show(chart, trades))
                Console.WriteLine(line);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    // A chart of the bars file's history, and the trades file's trades. The last argument, if a number, is the tick size.
    public static (ChartControl, List<double[]>) Open(string[] args)
    {
        if (args.Length == 0)
            throw new ArgumentException("Usage: Example BARS.csv [TRADES.csv] [TICK_SIZE]");
        // Only a last argument after the bars file can be a tick size, so "Example 0.5" reads 0.5
        // as the bars file.
        bool tickGiven = args.Length > 1 && double.TryParse(args[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        var chart = new ChartControl(tickGiven ? Number(args[^1]) : 0.25);
        foreach (var bar in Read(args[0]))
            chart.Bars.Add(bar[0], bar[1], bar[2], bar[3]);
        // With a tick size, the trades file needs three arguments: "Example b.csv t.csv 0.5" has
        // trades, and "Example b.csv 0.5" has none.
        return (chart, args.Length > (tickGiven ? 2 : 1) ? Read(args[1]) : new List<double[]>());
    }

    // Behind the licence check: the trades in realtime, then one rendering; each thing drawn at its price level.
    public static IEnumerable<string> Show(ChartControl chart, List<double[]> trades)
    {
        foreach (var trade in trades)
            chart.Trade((int)trade[0], trade[1], trade[2]);
        chart.Render(800, 600);
        foreach (var text in chart.FixedTexts.Values)
            yield return $"text {text.Position}: {text.Text}";
        foreach (var bar in chart.RenderTarget.Rectangles)
            yield return $"profile {Price(chart, bar.Rectangle.Y)} x {bar.Rectangle.X:0.##} width {bar.Rectangle.Width:0.##} colour {Colour(bar.Color)} opacity {bar.Opacity * bar.Color.Alpha:0.##}";
        foreach (var line in chart.RenderTarget.Lines)
            yield return $"line {Price(chart, line.Start.Y)} colour {Colour(line.Color)} opacity {line.Opacity * line.Color.Alpha:0.##} width {line.Width}";
        // Show is an iterator, so the trades, the rendering and Terminate run only as its lines
        // are read, and Terminate runs only if all of them are read.
        chart.Terminate();
    }

    private static string Price(ChartControl chart, float y) => chart.ChartScale.GetValueByY(y).ToString("0.00####", CultureInfo.InvariantCulture);

    private static string Colour(SharpDX.Color4 color) => $"#{(int)Math.Round(color.Red * 255):X2}{(int)Math.Round(color.Green * 255):X2}{(int)Math.Round(color.Blue * 255):X2}";

    private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    // The lines of a CSV file with a header line, as numbers.
    private static List<double[]> Read(string path) => File.ReadLines(path).Skip(1).Where(line => line.Trim() != "").Select(line => line.Split(',').Select(Number).ToArray()).ToList();
}
