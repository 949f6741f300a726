// Stand-in for the LiveCharts.Wpf package (not served here): the series that the view models
// fill. They keep their values and draw nothing.
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public abstract class Series
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
        public Brush Stroke { get; set; }
        public Brush Fill { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class LineSeries : Series
    {
        public Geometry PointGeometry { get; set; }
        public double LineSmoothness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
    }

    public class CandleSeries : Series
    {
        public Brush IncreaseBrush { get; set; }
    }
}
