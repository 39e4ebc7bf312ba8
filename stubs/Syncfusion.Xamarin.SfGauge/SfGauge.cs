// Stand-in for Syncfusion's SfGauge (Syncfusion.Xamarin.SfGauge, not served here): views that hold scales, pointers and headers; no drawing.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfGauge.XForms
{
    public class SfLinearGauge : View
    {
        public ObservableCollection<LinearScale> Scales { get; } = new ObservableCollection<LinearScale>();
    }

    public enum ScalePosition { BackWard, Forward }

    public class LinearScale
    {
        public double MinimumValue { get; set; }
        public double MaximumValue { get; set; }
        public double Interval { get; set; }
        public double ScaleBarLength { get; set; }
        public Color ScaleBarColor { get; set; }
        public double ScaleBarSize { get; set; }
        public ScalePosition ScalePosition { get; set; }
        public Color LabelColor { get; set; }
        public string LabelPostfix { get; set; }
        public double LabelOffset { get; set; }
        public int MinorTicksPerInterval { get; set; }
        public ObservableCollection<LinearPointer> Pointers { get; } = new ObservableCollection<LinearPointer>();
    }

    public abstract class LinearPointer
    {
        public double Value { get; set; }
        public double Thickness { get; set; }
        /// <summary>
        /// EnableAnimation is only stored in this stub, and a new Value is never animated;
        /// Syncfusion's gauge animates the pointer to the new value when the flag is true.
        /// </summary>
        public bool EnableAnimation { get; set; }
        public Color Color { get; set; }
    }

    public class BarPointer : LinearPointer { }

    public class SfCircularGauge : View
    {
        public ObservableCollection<Scale> Scales { get; } = new ObservableCollection<Scale>();
        public ObservableCollection<Header> Headers { get; } = new ObservableCollection<Header>();
    }

    public class Header
    {
        public string Text { get; set; }
        public double TextSize { get; set; }
        public Color ForegroundColor { get; set; }
    }

    public class Scale
    {
        public double StartValue { get; set; }
        public double EndValue { get; set; }
        public double Interval { get; set; }
        public int MinorTicksPerInterval { get; set; }
        public double StartAngle { get; set; }
        public double SweepAngle { get; set; }
        public double RimThickness { get; set; }
        public Color RimColor { get; set; }
        public Color LabelColor { get; set; }
        public double LabelOffset { get; set; }
        public TickSettings MinorTickSettings { get; set; }
        public TickSettings MajorTickSettings { get; set; }
        public ObservableCollection<Pointer> Pointers { get; } = new ObservableCollection<Pointer>();
    }

    public class TickSettings
    {
        public double Length { get; set; }
        public Color Color { get; set; }
        public double Thickness { get; set; }
        public double Offset { get; set; }
    }

    public abstract class Pointer
    {
        public double Value { get; set; }
        public Color Color { get; set; }
        public double Thickness { get; set; }
    }

    public class NeedlePointer : Pointer
    {
        public Color KnobColor { get; set; }
        public double KnobRadius { get; set; }
        public double LengthFactor { get; set; }
    }
}
