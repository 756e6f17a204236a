/*
 * A NinjaTrader chart indicator that adds traded volume, bar after bar, into one price-to-volume
 * map and draws it as horizontal bars along one edge of the chart. It also draws a line at the
 * price with the most volume (VPOC), lines at high- and low-volume nodes, and a shaded value area.
 * OnBarUpdate feeds volume in: historical or bar-close bars are spread evenly across their price
 * range, and real-time tick volume is added at the close price. On the last bar it recomputes the
 * node lists with z-scores, then filters them. OnRender reads the same map under one shared lock,
 * and skips drawing until OnRenderTargetChanged has built the Direct2D brushes it needs.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using SharpDX;
using SharpDX.Direct2D1;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion


namespace NinjaTrader.NinjaScript.Indicators.GalveVan
{
    public class CSVolumeProfileComposite : Indicator
    {
        /// <summary>
        /// Maps price to accumulated volume. In TickNormalized mode the keys are tick-rounded
        /// prices; in Legacy mode they are raw sums of low plus repeated tick steps. It is written
        /// in OnBarUpdate and read in OnRender, so every access goes through volumeAtPriceLock.
        /// </summary>
        private Dictionary<double, double> volumeAtPrice;
        /// <summary>
        /// Copied from TickSize at DataLoaded. A value of zero or less turns off volume
        /// distribution, tick-index conversion and price rounding.
        /// </summary>
        private double priceTickSize;
        /// <summary>
        /// Volume of the current real-time bar already credited to the map. The cumulative
        /// Volume[0] seen on each tick minus this value gives the new volume since the last tick.
        /// </summary>
        private double processedBarVolume;
        /// <summary>
        /// Price whose total volume is largest so far. It starts at the default 0.0 and is updated
        /// only inside AddVolumeAtPrice.
        /// </summary>
        private double vpocPriceLevel;
        /// <summary>
        /// Stays false until the first real-time OnEachTick update. That update spreads the partly
        /// formed bar across its range once and then sets this flag.
        /// </summary>
        private bool firstTickReceived;
        private double zThreshold;
        /// <summary>
        /// Replaced as whole lists by CalculateHvnsLvns and read by OnRender when drawing the node
        /// lines.
        /// </summary>
        private List<double> hvnLevels;
        private List<double> lvnLevels;
        /// <summary>
        /// Direct2D brushes belong to the current RenderTarget. They are rebuilt in
        /// OnRenderTargetChanged and disposed there and at Terminated.
        /// </summary>
        private SharpDX.Direct2D1.Brush volumeProfileBrush;
        private SharpDX.Direct2D1.Brush hvnLineBrush;
        private SharpDX.Direct2D1.Brush lvnLineBrush;
        private SharpDX.Direct2D1.Brush valueAreaBrush;
        /// <summary>
        /// If the standard deviation is at or below this value, no z-scores are computed, so a flat
        /// profile yields no nodes.
        /// </summary>
        private const double StdDevEpsilon = 1e-12;

        /// <summary>
        /// Guards volumeAtPrice and the node lists against concurrent bar-update and render access.
        /// </summary>
        private readonly object volumeAtPriceLock = new object();
        
        #region NinjaScriptProperties
        /// <summary>
        /// Left anchors each bar at x = 0 and grows it to the right; Right anchors it at the panel
        /// width and grows it to the left.
        /// </summary>
        public enum ProfileDisplaySideOption
        {
            Left,
            Right
        }

        /// <summary>
        /// TickNormalized snaps every price to a whole tick through an integer tick index. Legacy
        /// walks upward from the bar low by repeated floating addition of the tick size, without
        /// rounding.
        /// </summary>
        public enum PriceBinningModeOption
        {
            TickNormalized,
            Legacy
        }
        #endregion

        public CSVolumeProfileComposite()
        {
            VendorLicense("GalveVan", 
                "VolumeProfileComposite", 
                "www.galvevan.example", 
                "support@galvevan.example");
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description	= @"Displays a composite volume profile on the chart.";
                Name = "Volume Profile Composite";
                // Tick-by-tick calculation is the default. OnPriceChange is rejected in
                // OnBarUpdate with an on-chart message.
                Calculate = Calculate.OnEachTick;
                IsOverlay = true;
	
                ProfileColor = System.Windows.Media.Brushes.DodgerBlue;
                ProfileOpacity = 0.5;
                VPOCLineColor = System.Windows.Media.Brushes.Red;
                VPOCLineOpacity = 0.8;
                HVNLineColor = System.Windows.Media.Brushes.Goldenrod;
                HVNLineOpacity = 0.5;
                LVNLineColor = System.Windows.Media.Brushes.Cyan;
                LVNLineOpacity = 0.5;
                VPOCLineWidth = 2;
                HVNLineWidth = 2;
                LVNLineWidth = 2;
                ZThresholdHVN = 1;
                ZThresholdLVN = 0.5;
                MaxHVNsBetweenLVNs = 1;
                EnableLVN = true;
                EnableHVN = true;
                EnableVPOC = true;
                EnableValueArea = true;
                ValueAreaPercentage = 68;
                ValueAreaColor = System.Windows.Media.Brushes.DodgerBlue;
                ValueAreaOpacity = 0.8;
                ProfileDisplaySide = ProfileDisplaySideOption.Right;
                // With 5, the level holding the most volume spans one fifth of the panel width.
                ScaleFactor = 5;
                PriceBinningMode = PriceBinningModeOption.TickNormalized;
            }
            else if (State == State.DataLoaded)
            {
                // These are created at DataLoaded, when TickSize is available. The tick size is
                // copied once here and used for every later conversion.
                volumeAtPrice = new Dictionary<double, double>();
                priceTickSize = TickSize;
                hvnLevels = new List<double>();
                lvnLevels = new List<double>();
            }
            else if(State == State.Terminated)
            {
                // Releases the Direct2D brushes when the indicator is torn down.
                volumeProfileBrush?.Dispose();
                volumeProfileBrush = null;
            
                hvnLineBrush?.Dispose();
                hvnLineBrush = null;
            
                lvnLineBrush?.Dispose();
                lvnLineBrush = null;
            
                valueAreaBrush?.Dispose();
                valueAreaBrush = null;
            } 
            else if (State == State.Historical)
            {
                SetZOrder(-1);
            }
        }

        /// <summary>
        /// Disposes the previous brushes before making new ones, because Direct2D resources cannot
        /// outlive their render target. Only WPF SolidColorBrush values are converted. Any other
        /// brush type leaves its field null, and OnRender then draws nothing: always for the
        /// profile brush, and for the other brushes only when their feature is enabled.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            base.OnRenderTargetChanged();

            // Dispose of old brushes
            volumeProfileBrush?.Dispose();
            volumeProfileBrush = null;
            hvnLineBrush?.Dispose();
            hvnLineBrush = null;
            lvnLineBrush?.Dispose();
            lvnLineBrush = null;
            valueAreaBrush?.Dispose();
            valueAreaBrush = null;

            // If there is a RenderTarget, create new brushes
            if (RenderTarget != null)
            {
                if (ProfileColor is System.Windows.Media.SolidColorBrush profileColorWpf)
                {
                    var c = profileColorWpf.Color;
                    // Divides the 0–255 color channels by 255 to get Direct2D's 0–1 floats. The
                    // alpha comes from the opacity property rather than the WPF color, so
                    // DodgerBlue with opacity 0.5 gives a half-transparent fill.
                    volumeProfileBrush = new SolidColorBrush(RenderTarget, new Color4(c.R / 255f, c.G / 255f, c.B / 255f, (float)ProfileOpacity));
                }
                if (HVNLineColor is System.Windows.Media.SolidColorBrush hvnColorWpf)
                {
                    var c = hvnColorWpf.Color;
                    hvnLineBrush = new SolidColorBrush(RenderTarget, new Color4(c.R / 255f, c.G / 255f, c.B / 255f, (float)HVNLineOpacity));
                }
                if (LVNLineColor is System.Windows.Media.SolidColorBrush lvnColorWpf)
                {
                    var c = lvnColorWpf.Color;
                    lvnLineBrush = new SolidColorBrush(RenderTarget, new Color4(c.R / 255f, c.G / 255f, c.B / 255f, (float)LVNLineOpacity));
                }
                if (ValueAreaColor is System.Windows.Media.SolidColorBrush vaColorWpf)
                {
                    var c = vaColorWpf.Color;
                    valueAreaBrush = new SolidColorBrush(RenderTarget, new Color4(c.R / 255f, c.G / 255f, c.B / 255f, (float)ValueAreaOpacity));
                }

            }
        }
    
        protected override void OnBarUpdate() 
        {
            // Under OnPriceChange, no volume is added at all; only the warning text is drawn.
            if (Calculate == Calculate.OnPriceChange)
            {
                Draw.TextFixed(this, "ErrorMessage", @"Composite Volume Profile: OnPriceChange calculation method is not supported.", TextPosition.TopLeft);
                return;
            }

            // Distribute the whole bar's volume across its price range
            if (State == State.Historical || Calculate == Calculate.OnBarClose)
            {
                // Spreads the full bar volume evenly over every tick level from Low to High.
                distributeVolume(Volume[0], Low[0], High[0]);
            }
            else if (State != State.Historical && Calculate == Calculate.OnEachTick)
            {
                // In real time, Volume[0] is the bar's cumulative volume so far, and all newly
                // traded volume is credited to the current Close price level.
                double tickVolume = Volume[0];
                double notNormalizedPriceLevel = Close[0];
                double priceLevel = NormalizePriceLevel(notNormalizedPriceLevel);

                // Reset processedBarVolume on first tick of the bar
                if (IsFirstTickOfBar)
                {
                    // This reset runs before the first-tick block below, so a new bar starts
                    // counting its already-processed volume from zero.
                    processedBarVolume = 0;
                }

                //Realtime detection of very first and very last price of a bar is incorrect
                if (!firstTickReceived)
                {
                    // On the first real-time tick, the volume the bar already holds is spread over
                    // its range and recorded as processed, so the subtraction below yields 0 for
                    // this tick. For example, with Volume[0] = 40, 40 is spread over the range and
                    // 0 is added at the close. On the next tick, with Volume[0] = 43, 3 is added
                    // at the close.
                    firstTickReceived = true;
                    processedBarVolume += tickVolume;
                    distributeVolume(Volume[0], Low[0], High[0]);
                }

                // Adjust volume by subtracting already processed volume
                tickVolume -= processedBarVolume;

                // Update volume distribution
                lock (volumeAtPriceLock)
                {
                    AddVolumeAtPrice(priceLevel, tickVolume);
                }

                // After this line, processedBarVolume again equals Volume[0], ready for the next
                // tick's subtraction.
                processedBarVolume += tickVolume;
            }
        
            // Calculate HVNs and LVNs on the last bar
            if (EnableHVN || EnableLVN)
            {
                // Node detection runs only once CurrentBar reaches the target bar, so earlier
                // historical bars skip the z-score pass. Under OnBarClose the target is one bar
                // earlier than under tick calculation.
                int targetBar = (Calculate == Calculate.OnBarClose) ? Bars.Count - 2 : Bars.Count - 1;
                if (CurrentBar >= targetBar)
                {
                    CalculateHvnsLvns();
                }
            }
        }
    
        /// <summary>
        /// Rebuilds both node lists from the whole map on each call. The LVNs are filtered first,
        /// using the unfiltered HVNs as separators. The HVN filter then uses the already-filtered
        /// LVNs as interval boundaries.
        /// </summary>
        private void CalculateHvnsLvns()
        {
            lock (volumeAtPriceLock)
            {

                // Detect HVNs and LVNs with adjusted thresholds
                hvnLevels = FindZScoreExtrema(volumeAtPrice, ZThresholdHVN, true);
                lvnLevels = FindZScoreExtrema(volumeAtPrice, ZThresholdLVN, false);

                // Remove False LVNs
                FilterConsecutiveLVNs();
                FilterHVNsBetweenLVNs();
            }
        }

        /// <summary>
        /// Returns the price unchanged in Legacy mode or without a tick size. Otherwise it rounds
        /// through the master instrument, or falls back to the nearest tick multiple. For example,
        /// with a tick of 0.25: 100.13 / 0.25 = 400.52, which rounds to 401, giving 100.25.
        /// </summary>
        private double NormalizePriceLevel(double priceLevel)
        {
            if (PriceBinningMode != PriceBinningModeOption.TickNormalized || priceTickSize <= 0)
                return priceLevel;
            if (Instrument?.MasterInstrument != null)
                return Instrument.MasterInstrument.RoundToTickSize(priceLevel);
            return Math.Round(priceLevel / priceTickSize, MidpointRounding.AwayFromZero) * priceTickSize;
        }

        /// <summary>
        /// Gives the integer tick count for a price, after rounding it to a tick. For example,
        /// 100.25 with a 0.25 tick gives 401. It returns 0 when the tick size is not positive.
        /// </summary>
        private long PriceToTickIndex(double priceLevel)
        {
            if (priceTickSize <= 0)
                return 0;
            return Convert.ToInt64(Math.Round(NormalizePriceLevel(priceLevel) / priceTickSize, MidpointRounding.AwayFromZero));
        }

        private double TickIndexToPrice(long tickIndex)
        {
            // Passing the product through NormalizePriceLevel again means keys built from tick
            // indices match the keys built from real-time Close prices.
            return NormalizePriceLevel(tickIndex * priceTickSize);
        }

        /// <summary>
        /// Both callers hold volumeAtPriceLock around this call. The VPOC moves to this level when
        /// the current VPOC key is absent from the map (as with the initial 0.0), or when this
        /// level's total is strictly greater. Ties keep the earlier VPOC, and only the level just
        /// updated is ever compared.
        /// </summary>
        private void AddVolumeAtPrice(double priceLevel, double volumeDelta)
        {
            // Add volume at price
            if (!volumeAtPrice.ContainsKey(priceLevel))
            {
                volumeAtPrice[priceLevel] = 0;
            }
            volumeAtPrice[priceLevel] += volumeDelta;

            // Check if this price level has max volume and update vpocPriceLevel accordingly
            if (!volumeAtPrice.TryGetValue(vpocPriceLevel, out var vpocVol) || volumeAtPrice[priceLevel] > vpocVol)
            {
                vpocPriceLevel = priceLevel;
            }
        }

        private void distributeVolume(double volume, double low, double high)
        {
            if (priceTickSize <= 0)
                return;

            if (PriceBinningMode == PriceBinningModeOption.TickNormalized)
            {
                long minTickIndex = PriceToTickIndex(low);
                long maxTickIndex = PriceToTickIndex(high);
                // Puts the indices in ascending order if low and high arrive reversed.
                if (maxTickIndex < minTickIndex)
                {
                    var swap = minTickIndex;
                    minTickIndex = maxTickIndex;
                    maxTickIndex = swap;
                }
                // The count is inclusive of both ends. For example, low 100.00 and high 100.50
                // with a 0.25 tick give indices 400 to 402, which is 3 levels. A volume of 300
                // then adds 100 to each level.
                long tickCount = (maxTickIndex - minTickIndex) + 1;

                double volumeShare = volume / Math.Max(1L, tickCount);
                lock (volumeAtPriceLock)
                {
                    for (long tickIndex = minTickIndex; tickIndex <= maxTickIndex; tickIndex++)
                    {
                        double priceLevel = TickIndexToPrice(tickIndex);
                        AddVolumeAtPrice(priceLevel, volumeShare);
                    }
                }
                return;
            }

            // Legacy behavior
            int tickCountFloating =(int)((high - low) / priceTickSize) + 1;
            double volumeShareFloating = volume / Math.Max(1, tickCountFloating);
            double priceLevelFloating = low;
            lock (volumeAtPriceLock)
            {
                while (priceLevelFloating <= high)
                {
                    AddVolumeAtPrice(priceLevelFloating, volumeShareFloating);
                    priceLevelFloating += priceTickSize;
                }
            }
        }

        /// <summary>
        /// Uses the population standard deviation, dividing by the number of levels. Peaks need z
        /// &gt;= threshold and troughs need z &lt;= threshold, and results come back in ascending
        /// price order. For example, volumes 10, 20 and 30 give mean 20 and standard deviation
        /// 8.165. The level at 30 has z = 1.22, so it is an HVN at threshold 1. At threshold 0.5,
        /// the levels at 10 (z = -1.22) and 20 (z = 0) are both LVNs.
        /// </summary>
        private List<double> FindZScoreExtrema(Dictionary<double, double> volumeProfile, double threshold, bool isPeak)
        {
            var results = new List<double>();
            if (volumeProfile == null || volumeProfile.Count == 0)
                return results;
            var sortedPrices = volumeProfile.Keys.OrderBy(k => k).ToList();
            var volumes = sortedPrices.Select(k => volumeProfile[k]).ToList();
            if (volumes.Count == 0)
                return results;
            double mean = volumes.Average();
            double stdDev = Math.Sqrt(volumes.Average(v => Math.Pow(v - mean, 2)));
            // A flat profile, or a non-finite spread, produces no nodes.
            if (stdDev <= StdDevEpsilon || double.IsNaN(stdDev) || double.IsInfinity(stdDev))
                return results;
            for (int i = 0; i < sortedPrices.Count; i++)
            {
                double zScore = (volumeProfile[sortedPrices[i]] - mean) / stdDev;
                if ((isPeak && zScore >= threshold) || (!isPeak && zScore <= threshold))
                {
                    results.Add(sortedPrices[i]);
                }
            }
            return results;
        }

        /// <summary>
        /// Groups neighbouring LVNs that have no HVN strictly between them, and keeps only the
        /// lowest-volume LVN from each group. For example, LVNs at 10, 11 and 15 with an HVN at 13
        /// form the groups {10, 11} and {15}. With no HVNs at all, every LVN collapses to the
        /// single lowest one.
        /// </summary>
        private void FilterConsecutiveLVNs()
        {
            if (lvnLevels.Count <= 1) return;

            // Sorts both lists in place, so hvnLevels is also in price order for
            // FilterHVNsBetweenLVNs afterwards.
            hvnLevels.Sort();
            lvnLevels.Sort();
            
            if (hvnLevels.Count == 0)
            {
                lvnLevels = new List<double> { SelectLowestVolumeLvn(0, lvnLevels.Count - 1) };
                return;
            }

            List<double> filteredLvns = new List<double>();

            int hIndex = 0;
            int groupStartIndex = 0;
            for (int i = 1; i < lvnLevels.Count; i++)
            {
                double previousLvn = lvnLevels[i - 1];
                double currentLvn = lvnLevels[i];

                // Advance HVN pointer to first HVN strictly above previousLvn
                while (hIndex < hvnLevels.Count && hvnLevels[hIndex] <= previousLvn)
                    hIndex++;

                // If there's an HVN between the previous and current LVN, close the current group
                if (hIndex < hvnLevels.Count && hvnLevels[hIndex] < currentLvn)
                {
                    filteredLvns.Add(SelectLowestVolumeLvn(groupStartIndex, i - 1));
                    groupStartIndex = i;
                }
            }

            // Add last group
            filteredLvns.Add(SelectLowestVolumeLvn(groupStartIndex, lvnLevels.Count - 1));

            lvnLevels = filteredLvns;
        }

        /// <summary>
        /// Scans the inclusive index range. A price missing from the map counts as MaxValue, and
        /// ties keep the earlier, lower-priced LVN.
        /// </summary>
        private double SelectLowestVolumeLvn(int startIndex, int endIndex)
        {
            double lowest = lvnLevels[startIndex];

            double lowestVol = volumeAtPrice.TryGetValue(lowest, out var lowestV) ? lowestV : double.MaxValue;

            for (int i = startIndex + 1; i <= endIndex; i++)
            {
                double current = lvnLevels[i];
                double currentVol = volumeAtPrice.TryGetValue(current, out var currentV) ? currentV : double.MaxValue;

                if (currentVol < lowestVol)
                {
                    lowest = current;
                    lowestVol = currentVol;
                }
            }
            return lowest;
        }
        
        /// <summary>
        /// The LVNs divide the price axis into open intervals, and each interval, including the one
        /// above the last LVN, keeps at most MaxHVNsBetweenLVNs HVNs. An HVN at exactly an LVN
        /// price falls into no interval and is dropped. With no LVNs, all HVNs land in the
        /// after-last group.
        /// </summary>
        private void FilterHVNsBetweenLVNs()
        {
            if (hvnLevels.Count == 0) return;

            hvnLevels.Sort();
            lvnLevels.Sort();

            List<double> filteredHvns = new List<double>();

            int hIndex = 0;
            // Starting from MinValue makes the first interval cover every price below the first
            // LVN.
            double previousLvn = double.MinValue;

            foreach (var currentLvn in lvnLevels)
            {
                // Advance HVN pointer to first HVN strictly above previousLvn
                while (hIndex < hvnLevels.Count && hvnLevels[hIndex] <= previousLvn)
                    hIndex++;

                // Collect HVNs in (previousLvn, currentLvn)
                int startIdx = hIndex;
                while (hIndex < hvnLevels.Count && hvnLevels[hIndex] < currentLvn)
                    hIndex++;
                int count = hIndex - startIdx;

                List<double> hvnsInRange = count > 0 ? hvnLevels.GetRange(startIdx, count) : new List<double>();

                // Selection runs only when an interval exceeds the limit. With a limit of 0, every
                // interval holding any HVN returns an empty selection.
                if (hvnsInRange.Count > MaxHVNsBetweenLVNs)
                {
                    List<double> hvnsToAdd = SelectHVNs(hvnsInRange, MaxHVNsBetweenLVNs);
                    filteredHvns.AddRange(hvnsToAdd);
                }
                else
                {
                    filteredHvns.AddRange(hvnsInRange);
                }

                previousLvn = currentLvn;
            }

            // Handle HVNs after the last LVN
            int remaining = hvnLevels.Count - hIndex;
            List<double> hvnsAfterLastLvn = remaining > 0 ? hvnLevels.GetRange(hIndex, remaining) : new List<double>();

            if (hvnsAfterLastLvn.Count > MaxHVNsBetweenLVNs)
            {
                List<double> hvnsToAdd = SelectHVNs(hvnsAfterLastLvn, MaxHVNsBetweenLVNs);
                filteredHvns.AddRange(hvnsToAdd);
            }
            else
            {
                filteredHvns.AddRange(hvnsAfterLastLvn);
            }

            hvnLevels = filteredHvns;
        }

        /// <summary>
        /// Keeps the highest-volume HVN first, then the ones farthest in price from it, using
        /// higher volume to break distance ties. For example, HVNs at 100, 101 and 105 with volumes
        /// 50, 80 and 60, and a limit of 2, give [101, 105]. The result is not in price order, and
        /// the passed list is modified by RemoveAt.
        /// </summary>
        private List<double> SelectHVNs(List<double> hvns, int maxCount)
        {
            var result = new List<double>();
            if (maxCount <= 0 || hvns == null || hvns.Count == 0)
                return result;

            // Find HVN with max volume
            int maxVolIndex = 0;
            double maxVol = double.MinValue;
            for (int i = 0; i < hvns.Count; i++)
            {
                double vol = volumeAtPrice.TryGetValue(hvns[i], out var v) ? v : double.MinValue;
                if (vol > maxVol)
                {
                    maxVol = vol;
                    maxVolIndex = i;
                }
            }
            double highestVolumeHVN = hvns[maxVolIndex];

            // Add the highest volume HVN to the results
            if (maxCount > 0)
            {
                result.Add(highestVolumeHVN);
                hvns.RemoveAt(maxVolIndex);
                maxCount--;
            }

            // Select the remaining HVNs if needed
            if (maxCount > 0 && hvns.Count > 0)
            {
                var selectedHvns = hvns
                    .OrderByDescending(hvn => Math.Abs(hvn - highestVolumeHVN))
                    .ThenByDescending(hvn => volumeAtPrice.TryGetValue(hvn, out var v) ? v : double.MinValue)
                    .Take(maxCount)
                    .ToList();

                result.AddRange(selectedHvns);
            }

            return result;
        }
        
        /// <summary>
        /// Adds levels in descending volume until the sum reaches the chosen percentage of the
        /// total. The limits are the lowest and highest prices among those levels and the VPOC. For
        /// example, a total of 1000 at 68% needs 680. Levels of 300 at 100, 250 at 101 and 200 at
        /// 99 reach 750, giving the range 99 to 101. The caller holds the lock.
        /// </summary>
        private void CalculateValueAreaLimits(out double minValueAreaPrice, out double maxValueAreaPrice)
        {
            var sortedVolumes = volumeAtPrice.OrderByDescending(x => x.Value).ToList();
            double totalVolume = volumeAtPrice.Values.Sum();
            double valueAreaVolume = totalVolume * (ValueAreaPercentage / 100.0);

            double aggregatedVolume = 0;
            minValueAreaPrice = vpocPriceLevel;
            maxValueAreaPrice = vpocPriceLevel;

            foreach (var volume in sortedVolumes)
            {
                aggregatedVolume += volume.Value;

                if (volume.Key < minValueAreaPrice)
                    minValueAreaPrice = volume.Key;
                if (volume.Key > maxValueAreaPrice)
                    maxValueAreaPrice = volume.Key;

                if (aggregatedVolume >= valueAreaVolume)
                    break;
            }
        }

        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            // If a required brush is missing, the whole frame is skipped, including the VPOC and
            // node lines.
            if (volumeProfileBrush == null ||
                (EnableHVN && hvnLineBrush == null) ||
                (EnableLVN && lvnLineBrush == null) ||
                (EnableValueArea && valueAreaBrush == null))
            {
                return;
            }
            
            if (Bars == null || ChartControl == null || volumeAtPrice.Count == 0)
                return;

            double maxVolume;
            double horizontalFactor;
            lock (volumeAtPriceLock)
            {
                maxVolume = volumeAtPrice.Values.Max();
                // Scales the largest level to ChartPanel.W / ScaleFactor pixels. For example, a
                // width of 1000, a ScaleFactor of 5 and a maximum of 400 give 0.5 px per unit, so
                // a level of 200 is drawn 100 px wide.
                horizontalFactor = ChartPanel.W / ScaleFactor / maxVolume;
            }

            float rightPaintX = ProfileDisplaySide == ProfileDisplaySideOption.Left ? 0 : ChartPanel.W;

            RenderTarget.AntialiasMode = AntialiasMode.PerPrimitive;

            // Calculate Value Area Limits
            double minValueAreaPrice = double.NaN, maxValueAreaPrice = double.NaN;
            if (EnableValueArea)
            {
                lock (volumeAtPriceLock)
                    CalculateValueAreaLimits(out minValueAreaPrice, out maxValueAreaPrice);
            }

            lock (volumeAtPriceLock)
            {
                // Draw Volume Profile with Value Area Highlight
                foreach (var level in volumeAtPrice)
                {
                    var paintY = chartScale.GetYByValue(level.Key);
                    var width = level.Value * horizontalFactor;
                    // Each band covers the pixel span from this price to one tick above it. A
                    // level inside the value-area price span is shaded even if it was not one of
                    // the summed levels.
                    var barheight = (float)chartScale.GetYByValue(level.Key + priceTickSize) - (float)chartScale.GetYByValue(level.Key);

                    // Check if the price level is within the Value Area
                    if (EnableValueArea && level.Key >= minValueAreaPrice && level.Key <= maxValueAreaPrice)
                    {
                        if (ProfileDisplaySide == ProfileDisplaySideOption.Left)
                        {
                            RenderTarget.FillRectangle(new RectangleF(0, (float)paintY, (float)width, barheight), valueAreaBrush);
                        }
                        else
                        {
                            RenderTarget.FillRectangle(new RectangleF(rightPaintX - (float)width, (float)paintY, (float)width, barheight), valueAreaBrush);
                        }
                    }
                    else
                    {
                        if (ProfileDisplaySide == ProfileDisplaySideOption.Left)
                        {
                            RenderTarget.FillRectangle(new RectangleF(0, (float)paintY, (float)width, barheight), volumeProfileBrush);
                        }
                        else
                        {
                            RenderTarget.FillRectangle(new RectangleF(rightPaintX - (float)width, (float)paintY, (float)width, barheight), volumeProfileBrush);
                        }
                    }
                }

                // VPOC
                if (EnableVPOC || EnableValueArea)
                {
                    // The VPOC line is drawn when either VPOC or the value area is enabled. Its
                    // brush is made from the WPF color on every frame and disposed right after
                    // drawing.
                    var vpocBrush = VPOCLineColor.ToDxBrush(RenderTarget);
                    vpocBrush.Opacity = (float)VPOCLineOpacity;
                
                    var vpocY = chartScale.GetYByValue(vpocPriceLevel);
                    RenderTarget.DrawLine(new Vector2(ChartPanel.X, (float)vpocY), new Vector2(ChartPanel.X + ChartPanel.W, (float)vpocY), vpocBrush, VPOCLineWidth);
                
                    vpocBrush.Dispose();
                }

                // HVN
                if (EnableHVN)
                {
                    // HVN and LVN lines span the full panel width at each stored price.
                    foreach (var hvn in hvnLevels)
                    {
                        var hvnY = chartScale.GetYByValue(hvn);
                        RenderTarget.DrawLine(new Vector2(ChartPanel.X, (float)hvnY), new Vector2(ChartPanel.X + ChartPanel.W, (float)hvnY), hvnLineBrush, HVNLineWidth);
                    }
                }

                // LVN
                if (EnableLVN)
                {
                    foreach (var lvn in lvnLevels)
                    {
                        var lvnY = chartScale.GetYByValue(lvn);
                        RenderTarget.DrawLine(new Vector2(ChartPanel.X, (float)lvnY), new Vector2(ChartPanel.X + ChartPanel.W, (float)lvnY), lvnLineBrush, LVNLineWidth);
                    }
                }
            }
            base.OnRender(chartControl, chartScale);
        }
    
        #region Properties
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> VolumeProfileSeries
        {
            // Exposes the first value series; it is hidden from the property grid and from XML.
            get { return Values[0]; }
        }
        
        /// <summary>
        /// WPF brushes cannot go to XML directly, so each color has a hidden string companion that
        /// is saved in its place.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Profile Color", GroupName = "Plot Configuration", Order = 0)]
        public System.Windows.Media.Brush ProfileColor { get; set; }
    
        [Browsable(false)]
        public string ProfileColorSerializable
        {
            // Converts the brush to and from a string through the platform's Serialize helper when
            // settings are saved and loaded.
            get { return Serialize.BrushToString(ProfileColor); }
            set { ProfileColor = Serialize.StringToBrush(value); }
        }
        
        /// <summary>
        /// Shown as a 0–100 integer but stored as a 0–1 fraction. The getter truncates toward zero.
        /// </summary>
        [Range(0, 100)]
        [Display(Name = "Profile Opacity (%)", GroupName = "Plot Configuration", Order = 1)]
        public int ProfileOpacityPercentage
        {
            get { return (int)(ProfileOpacity * 100); }
            set { ProfileOpacity = value / 100.0; }
        }

        /// <summary>
        /// The 0–1 fraction used as the alpha of the profile brush.
        /// </summary>
        [Browsable(false)]
        public double ProfileOpacity { get; set; }

        [XmlIgnore]
        [Display(Name = "VPOC Line Color", GroupName = "Plot Configuration", Order = 2)]
        public System.Windows.Media.Brush VPOCLineColor { get; set; }

        [Browsable(false)]
        public string VPOCLineColorSerializable
        {
            get { return Serialize.BrushToString(VPOCLineColor); }
            set { VPOCLineColor = Serialize.StringToBrush(value); }
        }
        
        [Range(0, 100)]
        [Display(Name = "VPOC Line Opacity (%)", GroupName = "Plot Configuration", Order = 3)]
        public int VPOCLineOpacityPercentage
        {
            get { return (int)(VPOCLineOpacity * 100); }
            set { VPOCLineOpacity = value / 100.0; }
        }

        /// <summary>
        /// The 0–1 fraction assigned to the per-frame VPOC brush.
        /// </summary>
        [Browsable(false)]
        public double VPOCLineOpacity { get; set; }
        
        [Range(1, 10)]
        [Display(Name = "VPOC Line Width", GroupName = "Plot Configuration", Order = 4)]
        public float VPOCLineWidth { get; set; }

        [XmlIgnore]
        [Display(Name = "HVN Line Color", GroupName = "Plot Configuration", Order = 5)]
        public System.Windows.Media.Brush HVNLineColor { get; set; }
        
        [Browsable(false)]
        public string HVNLineColorSerializable
        {
            get { return Serialize.BrushToString(HVNLineColor); }
            set { HVNLineColor = Serialize.StringToBrush(value); }
        }

        [Range(0, 100)]
        [Display(Name = "HVN Line Opacity (%)", GroupName = "Plot Configuration", Order = 6)]
        public int HVNLineOpacityPercentage
        {
            get { return (int)(HVNLineOpacity * 100); }
            set { HVNLineOpacity = value / 100.0; }
        }

        [Browsable(false)]
        public double HVNLineOpacity { get; set; }

        [Range(1, 10)]
        [Display(Name = "HVN Line Width", GroupName = "Plot Configuration", Order = 7)]
        public float HVNLineWidth { get; set; }

        [XmlIgnore]
        [Display(Name = "LVN Line Color", GroupName = "Plot Configuration", Order = 8)]
        public System.Windows.Media.Brush LVNLineColor { get; set; }

        [Browsable(false)]
        public string LVNLineColorSerializable
        {
            get { return Serialize.BrushToString(LVNLineColor); }
            set { LVNLineColor = Serialize.StringToBrush(value); }
        }
        
        [Range(0, 100)]
        [Display(Name = "LVN Line Opacity (%)", GroupName = "Plot Configuration", Order = 9)]
        public int LVNLineOpacityPercentage
        {
            get { return (int)(LVNLineOpacity * 100); }
            set { LVNLineOpacity = value / 100.0; }
        }

        [Browsable(false)]
        public double LVNLineOpacity { get; set; }
        
        [Range(1, 10)]
        [Display(Name = "LVN Line Width", GroupName = "Plot Configuration", Order = 10)]
        public float LVNLineWidth { get; set; }

        [XmlIgnore]
        [Display(Name = "Value Area Color", GroupName = "Plot Configuration", Order = 11)]
        public System.Windows.Media.Brush ValueAreaColor { get; set; }

        [Browsable(false)]
        public string ValueAreaColorSerializable
        {
            get { return Serialize.BrushToString(ValueAreaColor); }
            set { ValueAreaColor = Serialize.StringToBrush(value); }
        }
        
        [Range(0, 100)]
        [Display(Name = "Value Area Opacity (%)", GroupName = "Plot Configuration", Order = 12)]
        public int ValueAreaOpacityPercentage
        {
            get { return (int)(ValueAreaOpacity * 100); }
            set { ValueAreaOpacity = value / 100.0; }
        }

        [Browsable(false)]
        public double ValueAreaOpacity { get; set; }
    
        /// <summary>
        /// The percentage of total profile volume that CalculateValueAreaLimits must reach.
        /// </summary>
        [Range(1, 100)]
        [Display(Name = "Value Area Calculation (%)", GroupName = "Parameters", Order = 0)]
        public int ValueAreaPercentage { get; set; }
        
        /// <summary>
        /// The minimum z-score a level needs to count as an HVN.
        /// </summary>
        [Range(0, 10)]
        [Display(Name = @"Detection Threshold HVNs (Higher = Less HVNS)", GroupName = "Parameters", Order = 1)]
        public double ZThresholdHVN { get; set; }

        /// <summary>
        /// The maximum z-score a level may have to count as an LVN. A positive value admits levels
        /// above the mean volume.
        /// </summary>
        [Range(-10, 10)]
        [Display(Name = @"Detection Threshold LVNs (Higher = More LVNs)", GroupName = "Parameters", Order = 2)]
        public double ZThresholdLVN { get; set; }

        /// <summary>
        /// Applied per interval between LVNs. A value of 0 removes every HVN.
        /// </summary>
        [Range(0, 10)]
        [Display(Name = @"Maximum # of HVNs Between 2 LVNs", GroupName = "Parameters", Order = 3)]
        public int MaxHVNsBetweenLVNs { get; set; }

        /// <summary>
        /// Chooses between tick-rounded keys and raw-step keys. Real-time prices are also rounded
        /// only in TickNormalized mode.
        /// </summary>
        [Display(Name = "Price Binning Mode", GroupName = "Parameters", Order = 4)]
        public PriceBinningModeOption PriceBinningMode { get; set; }
        
        [Display(Name = "Enable LVN (Low Volume Nodes)", GroupName = "Enable/Disable Levels", Order = 1)]
        public bool EnableLVN { get; set; }

        [Display(Name = "Enable HVN (High Volume Nodes)", GroupName = "Enable/Disable Levels", Order = 2)]
        public bool EnableHVN { get; set; }

        [Display(Name = "Enable VPOC (Volume Point of Control)", GroupName = "Enable/Disable Levels", Order = 3)]
        public bool EnableVPOC { get; set; }
    
        [Display(Name = "Enable Value Area", GroupName = "Enable/Disable Levels", Order = 4)]
        public bool EnableValueArea { get; set; }

        [Display(Name = "Profile Display Side", GroupName = "Display", Order = 8)]
        public ProfileDisplaySideOption ProfileDisplaySide { get; set; }
        
        /// <summary>
        /// Divides the panel width to set the pixel length of the largest level.
        /// </summary>
        [Range(1, 10)]
        [Display(Name = @"Scale Factor", GroupName = "Display", Order = 9)]
        public double ScaleFactor { get; set; }
    
        #endregion [Properties]
    }
}
