/*
 * Builds an OxyPlot chart model for one poll question's results, as either a bar or a pie chart.
 * The constructor rejects a null result or question. For options questions with exactly two
 * options it skips charting, leaving Model null and setting GraphType to "human". Both chart
 * builders start from one bare plot model and follow the same scheme: at most ten groups get their
 * own bar or slice. When there are more, the groups are first sorted by count and everything past
 * the tenth is summed into one extra item. Each item takes its color from
 * PollResultsColorUtil.OxyPollColors by position.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using rallavio.Util;

using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;

namespace rallavio.ViewModels
{
    public class PollResultsViewModel
    {
        public PlotModel Model { get; set; }
        public EnrichmentQuestion Question { get; set; }
        public EnrichmentResult Results { get; set; }
        public Event ZalrarelEvent { get; }
        public String GraphType { get; set; }

        /// <summary>
        /// Groups beyond this many are folded into one combined item, so a chart has at most eleven
        /// items.
        /// </summary>
        public readonly int MaxResultsToShow = 10;

        public PollResultsViewModel(string graphType, EnrichmentResult result, EnrichmentQuestion question, Event zalrarelEvent=null)
        {
            if (result == null)
            {
                throw new ArgumentNullException(typeof(EnrichmentResult).Name);
            }
            if (question == null)
            {
                throw new ArgumentNullException(typeof(EnrichmentQuestion).Name);
            }

            ZalrarelEvent = zalrarelEvent;

            Results = result;
            Question = question;

            // Respect human typeless results for yes/no type questions
            if (Question.answer_type == "options" && Question.options.Count == 2)
            {
                GraphType = "human";
                return;
            }

            // Computed once and passed to the chosen builder. With ten or fewer groups, the
            // combining branch in the loops is never reached.
            bool isMoreThanMaxResults = Results.groups.Count > MaxResultsToShow;

            switch (graphType)
            {         
                case "bar":
                    Model = CreateBarChart(isMoreThanMaxResults);
                    GraphType = graphType; 
                    break;
                case "pie":
                    Model = CreatePieChart(isMoreThanMaxResults);
                    GraphType = graphType; 
                    break;
                // Any other name builds a bar chart but keeps the name passed in as GraphType.
                default:
                    Model = CreateBarChart(isMoreThanMaxResults);
                    GraphType = graphType;
                    break;
                
            }     
        }

        private PlotModel CreatePieChart(bool isMoreThanMaxResults)
        {
            PlotModel plotModel = CreatePlotModel();

            // Labels, ticks and legend entries are all switched off. Only the slice values are
            // drawn, as a full circle starting at 180 degrees.
            PieSeries pieSeries = new PieSeries
            {
                StrokeThickness = 0,

                InsideLabelPosition = 0.0,

                AngleSpan = 360,

                StartAngle = 180,

                InsideLabelFormat = null,
                OutsideLabelFormat = null,

                LabelField = "",

                ValueField = "",

                TickDistance = 0,
                TickHorizontalLength = 0,
                TickRadialLength = 0,

                RenderInLegend = false,

            };

            int colorCount = 0;
            int otherCount = 0;

            if (isMoreThanMaxResults)
            {
                // Results.groups is replaced by the descending list, so later readers of Results
                // see it sorted.
                Results.groups = GetSortedResults();
                otherCount = GetOtherResultsCount(Results.groups);
            }

            foreach (var r in Results.groups)
            {
                // With 13 groups, the first ten slices are the ten largest counts. This eleventh
                // slice holds the sum of the last three, and then the loop stops.
                if (colorCount == MaxResultsToShow)
                {
                    pieSeries.Slices.Add(new PieSlice("", otherCount)
                    {
                        IsExploded = true,
                        Fill = PollResultsColorUtil.OxyPollColors[colorCount],
                    });

                    break;
                }

                pieSeries.Slices.Add(new PieSlice("", r.count)
                {
                    IsExploded = true,
                    Fill = PollResultsColorUtil.OxyPollColors[colorCount],
                });

                colorCount++;
            }

            plotModel.Series.Add(pieSeries);

            return plotModel;
        }

        private PlotModel CreateBarChart(bool isMoreThanMaxResults)
        {
            PlotModel plotModel = CreatePlotModel();

            // XAxisKey and YAxisKey tie the series to the two axes added below under the same
            // keys.
            BarSeries barSeries = new BarSeries
            {
                StrokeColor = OxyColors.Transparent,
                StrokeThickness = 0,
                XAxisKey = "x",
                YAxisKey = "y",
            };

            int colorCount = 0;
            int otherCount = 0;

            if (isMoreThanMaxResults)
            {
                Results.groups = GetSortedResults();
                otherCount = GetOtherResultsCount(Results.groups);
            }

            foreach (var r in Results.groups)
            {
                // Same folding as the pie chart: the eleventh bar carries the summed count of the
                // remaining groups.
                if (colorCount == MaxResultsToShow)
                {
                    barSeries.Items.Add(new BarItem
                    {
                        Value = Convert.ToDouble(otherCount),
                        Color = PollResultsColorUtil.OxyPollColors[colorCount],
                    });

                    break;
                }

                barSeries.Items.Add(new BarItem
                {
                    Value = Convert.ToDouble(r.count),
                    Color = PollResultsColorUtil.OxyPollColors[colorCount],
                });

                colorCount++;
            }

            // The value axis starts at 0, and both axes are hidden and cannot zoom or pan, leaving
            // only the bars.
            plotModel.Axes.Add(new LinearAxis
            {
                TickStyle = TickStyle.None,
                Minimum = 0,
                IsAxisVisible = false,
                TicklineColor = OxyColors.Transparent,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Key = "x",
            });

            plotModel.Axes.Add(new CategoryAxis
            {
                TickStyle = TickStyle.None,
                IsAxisVisible = false,
                TicklineColor = OxyColors.Transparent,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Key = "y",
            });

            plotModel.Series.Add(barSeries);

            return plotModel;
        }

        private PlotModel CreatePlotModel()
        {
            return new PlotModel
            {
                PlotAreaBorderThickness = new OxyThickness(0),
                IsLegendVisible = false,
                PlotAreaBorderColor = OxyColors.Transparent,
            };
        }

        /// <summary>
        /// Does not modify Results itself; the builders assign its result back to Results.groups.
        /// </summary>
        public List<EnrichmentResultGroup> GetSortedResults()
        {
            return Results.groups.OrderByDescending(p => p.count).ToList();
        }

        /// <summary>
        /// Sums the counts after the first MaxResultsToShow entries; with ten or fewer entries the
        /// sum is 0.
        /// </summary>
        private int GetOtherResultsCount(List<EnrichmentResultGroup> sortedResults)
        {
            return sortedResults.Skip(MaxResultsToShow).Sum(p => p.count);
        }
    }
}
