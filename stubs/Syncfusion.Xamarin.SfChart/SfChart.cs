// Stand-in for Syncfusion's SfChart (Syncfusion.Xamarin.SfChart, not served here): views that hold what the app sets; no drawing.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class SfChart : View
    {
        public ChartTitle Title { get; set; } = new ChartTitle();
        public ChartAxis PrimaryAxis { get; set; }
        public ChartAxis SecondaryAxis { get; set; }
        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();

        public event EventHandler<ChartSelectionEventArgs> SelectionChanged;

        /// <summary>For the host: raises SelectionChanged as a tap on data point index would.</summary>
        public void SelectDataPoint(int index) =>
            SelectionChanged?.Invoke(this, new ChartSelectionEventArgs { SelectedDataPointIndex = index });
    }

    public class ChartSelectionEventArgs : EventArgs
    {
        public int SelectedDataPointIndex { get; set; }
    }

    public class ChartTitle
    {
        public string Text { get; set; }
    }

    public class ChartAxisTitle
    {
        public string Text { get; set; }
    }

    public class ChartAxisLabelStyle
    {
        public string LabelFormat { get; set; }
    }

    public abstract class ChartAxis
    {
        public ChartAxisTitle Title { get; set; } = new ChartAxisTitle();
        public ChartAxisLabelStyle LabelStyle { get; set; } = new ChartAxisLabelStyle();
        public bool ShowMajorGridLines { get; set; } = true;
        public bool ShowMinorGridLines { get; set; } = true;
        /// <summary>
        /// Nothing in this stub raises ActualRangeChanged, so its handlers never run; SfChart
        /// raises it when the axis works out its range from the data.
        /// </summary>
        public event EventHandler<ActualRangeChangedEventArgs> ActualRangeChanged;
    }

    public class NumericalAxis : ChartAxis { }

    public class DateTimeAxis : ChartAxis { }

    public class ActualRangeChangedEventArgs : EventArgs
    {
        public object ActualMaximum { get; set; }
        public object VisibleMaximum { get; set; }
    }

    public abstract class ChartSeries
    {
        public object ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        public string Label { get; set; }
        public Color Color { get; set; }
        public bool EnableAnimation { get; set; }
        public double AnimationDuration { get; set; }
        public bool EnableTooltip { get; set; }
        public bool EnableDataPointSelection { get; set; }
        public Color SelectedDataPointColor { get; set; }
    }

    public class FastLineSeries : ChartSeries { }

    public class LineSeries : ChartSeries { }

    public class ColumnSeries : ChartSeries { }
}
