// Stand-in for OxyPlot.Maui.Skia (not served here): PlotView holds a real OxyPlot PlotModel and
// renders it with OxyPlot's own SVG exporter.
using OxyPlot;

namespace OxyPlot.Maui.Skia;

public class PlotView : View
{
    public static readonly BindableProperty ModelProperty =
        BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView));

    public PlotModel Model
    {
        get => (PlotModel)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    // The plot at the view's size (laid out, else requested, else 300 x 200) as an SVG fragment.
    public string ToSvg()
    {
        double width = Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : 300;
        double height = Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : 200;
        return Model == null ? "" : SvgExporter.ExportToString(Model, width, height, false);
    }
}
