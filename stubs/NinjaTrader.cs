// Stand-in for NinjaTrader 8, the Windows trading platform that loads the indicator: only the members
// that the indicator calls. The chart that runs an indicator is in Chart.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;

namespace NinjaTrader.Cbi
{
    public class MasterInstrument
    {
        public double TickSize { get; internal set; }

        public double RoundToTickSize(double price)
        {
            return Math.Round(price / TickSize, MidpointRounding.AwayFromZero) * TickSize;
        }
    }

    public class Instrument
    {
        public MasterInstrument MasterInstrument { get; } = new MasterInstrument();
    }
}

namespace NinjaTrader.Data
{
    // The chart's data series: one price bar an index, oldest first.
    public class Bars
    {
        internal readonly List<double> High = new List<double>(), Low = new List<double>(), Close = new List<double>(), Volume = new List<double>();

        public int Count => Close.Count;

        public void Add(double high, double low, double close, double volume)
        {
            High.Add(high);
            Low.Add(low);
            Close.Add(close);
            Volume.Add(volume);
        }
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Historical,
        Realtime,
        Terminated
    }

    public enum Calculate
    {
        OnBarClose,
        OnEachTick,
        OnPriceChange
    }

    // Values of a data series, indexed by bars ago from the bar being updated.
    public class Series<T>
    {
        private readonly ChartControl chart;
        private readonly List<T> values;

        internal Series(ChartControl chart, List<T> values)
        {
            this.chart = chart;
            this.values = values;
        }

        public T this[int barsAgo] => values[chart.CurrentBar - barsAgo];
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    // The base of every indicator. Creating one runs SetDefaults; a chart runs it through the other states.
    // What the platform keeps for itself is not public, so that XmlSerializer saves the settings alone.
    public abstract class Indicator
    {
        internal ChartControl chart;
        internal State state;
        internal string[] license;

        protected Indicator()
        {
            OnStateChange();
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }

        protected State State => state;
        protected ChartControl ChartControl => chart;
        protected ChartPanel ChartPanel => chart?.ChartPanel;
        protected RenderTarget RenderTarget => chart?.RenderTarget;
        protected Data.Bars Bars => chart?.Bars;
        protected Cbi.Instrument Instrument => chart?.Instrument;
        protected double TickSize => Instrument.MasterInstrument.TickSize;
        protected int CurrentBar => chart.CurrentBar;
        protected bool IsFirstTickOfBar => chart.IsFirstTickOfBar;
        protected Series<double> High => new Series<double>(chart, Bars.High);
        protected Series<double> Low => new Series<double>(chart, Bars.Low);
        protected Series<double> Close => new Series<double>(chart, Bars.Close);
        protected Series<double> Volume => new Series<double>(chart, Bars.Volume);
        // The indicator's plots: this indicator adds none.
        protected Series<double>[] Values { get; } = new Series<double>[0];

        /// <summary>
        /// This only keeps the four strings for the chart's refusal message, while NinjaTrader's
        /// VendorLicense checks the licence itself.
        /// </summary>
        protected void VendorLicense(string vendor, string product, string url, string email)
        {
            license = new[] { vendor, product, url, email };
        }

        // One indicator on a chart: there is nothing to order it against.
        protected void SetZOrder(int zOrder)
        {
        }

        protected internal virtual void OnStateChange()
        {
        }

        protected internal virtual void OnBarUpdate()
        {
        }

        protected internal virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
        }

        public virtual void OnRenderTargetChanged()
        {
        }
    }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public enum TextPosition
    {
        TopLeft
    }

    public static class Draw
    {
        // The text goes onto the owner's chart under its tag, replacing what stood there.
        public static void TextFixed(Indicators.Indicator owner, string tag, string text, TextPosition textPosition)
        {
            // This returns nothing, unlike NinjaTrader, whose Draw.TextFixed returns the drawn
            // TextFixed object.
            owner.chart.FixedTexts[tag] = (text, textPosition);
        }
    }
}

namespace NinjaTrader.Gui
{
    // Brushes saved as text: a solid colour as #AARRGGBB.
    public static class Serialize
    {
        public static string BrushToString(System.Windows.Media.Brush brush)
        {
            var c = ((System.Windows.Media.SolidColorBrush)brush).Color;
            return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        public static System.Windows.Media.Brush StringToBrush(string value)
        {
            uint argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber);
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public static class DxExtensions
    {
        // A Direct2D brush of the WPF brush's colour.
        public static SharpDX.Direct2D1.Brush ToDxBrush(this System.Windows.Media.Brush brush, RenderTarget renderTarget)
        {
            var c = ((System.Windows.Media.SolidColorBrush)brush).Color;
            return new SharpDX.Direct2D1.SolidColorBrush(renderTarget, new Color4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f));
        }
    }
}
