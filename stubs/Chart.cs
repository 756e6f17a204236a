// Stand-in for a NinjaTrader 8 chart, the host's part: one instrument and one data series, running one
// indicator as the platform does, and drawing it on the Direct2D stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;

namespace NinjaTrader.Gui.Chart
{
    public class ChartPanel
    {
        public int X { get; }
        public int W { get; internal set; }
    }

    // Maps prices linearly onto the panel's height, the highest price at the top (y = 0).
    public class ChartScale
    {
        private readonly double min, max, height;

        internal ChartScale(double min, double max, double height)
        {
            this.min = min;
            this.max = max;
            this.height = height;
        }

        public double GetYByValue(double value)
        {
            return (max - value) / (max - min) * height;
        }

        public double GetValueByY(float y)
        {
            return max - y / height * (max - min);
        }
    }

    public class ChartControl
    {
        private Indicator indicator;
        private int? realtimeBar;
        internal int CurrentBar;
        internal bool IsFirstTickOfBar;

        public ChartControl(double tickSize)
        {
            Instrument.MasterInstrument.TickSize = tickSize;
        }

        public Instrument Instrument { get; } = new Instrument();
        // Historical bars are added before the indicator is put on the chart.
        public Bars Bars { get; } = new Bars();
        public Dictionary<string, (string Text, TextPosition Position)> FixedTexts { get; } = new Dictionary<string, (string Text, TextPosition Position)>();
        public RenderTarget RenderTarget { get; private set; }
        public ChartPanel ChartPanel { get; private set; }
        public ChartScale ChartScale { get; private set; }

        // NinjaTrader's licence server is not here: no licence can be had, so the check always refuses.
        private static bool IsLicensed(Indicator indicator)
        {
            return false;
        }

        // Puts an indicator, its settings made, on the chart: its licence is checked first.
        public void Add(Indicator indicator)
        {
            var license = indicator.license;
            if (!IsLicensed(indicator))
                throw new UnauthorizedAccessException($"Licence refused: {license[1]} by {license[0]} is not licensed on this computer (web site: {license[2]}, e-mail: {license[3]}).");
            Start(indicator);
        }

        // The platform's steps behind the licence check: Configure, DataLoaded, then Historical with one
        // OnBarUpdate a bar, then Realtime.
        public void Start(Indicator indicator)
        {
            this.indicator = indicator;
            indicator.chart = this;
            SetState(State.Configure);
            SetState(State.DataLoaded);
            SetState(State.Historical);
            IsFirstTickOfBar = true;
            for (int bar = 0; bar < Bars.Count; bar++)
                Update(bar);
            SetState(State.Realtime);
        }

        // A realtime trade. A new bar number starts a new bar; OnEachTick updates on each trade,
        // OnPriceChange on each change of price, OnBarClose when the next bar starts.
        public void Trade(int bar, double price, double volume)
        {
            IsFirstTickOfBar = bar != realtimeBar;
            if (IsFirstTickOfBar)
            {
                Bars.Add(price, price, price, 0);
                if (realtimeBar != null && indicator.Calculate == Calculate.OnBarClose)
                    Update(Bars.Count - 2);
                realtimeBar = bar;
            }
            int last = Bars.Count - 1;
            bool priceChanged = IsFirstTickOfBar || price != Bars.Close[last];
            Bars.High[last] = Math.Max(Bars.High[last], price);
            Bars.Low[last] = Math.Min(Bars.Low[last], price);
            Bars.Close[last] = price;
            Bars.Volume[last] += volume;
            if (indicator.Calculate == Calculate.OnEachTick || (indicator.Calculate == Calculate.OnPriceChange && priceChanged))
                Update(last);
        }

        // Draws the indicator on a new render target, a panel of the given size whose scale spans the bars' prices.
        public void Render(int width, int height)
        {
            RenderTarget = new RenderTarget();
            ChartPanel = new ChartPanel { W = width };
            ChartScale = new ChartScale(Bars.Low.Min(), Bars.High.Max(), height);
            indicator.OnRenderTargetChanged();
            indicator.OnRender(this, ChartScale);
        }

        public void Terminate()
        {
            SetState(State.Terminated);
        }

        private void SetState(State state)
        {
            indicator.state = state;
            indicator.OnStateChange();
        }

        private void Update(int bar)
        {
            CurrentBar = bar;
            indicator.OnBarUpdate();
        }
    }
}
