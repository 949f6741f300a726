// Stand-in for the LiveCharts package (not served here): the chart data types that the view
// models use. It keeps the values and draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LiveCharts.Wpf;

namespace LiveCharts
{
    /// <summary>
    /// The values of a series, added to without knowing their type.
    /// </summary>
    public interface IChartValues : IList
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }

    public class SeriesCollection : ObservableCollection<Series>
    {
    }

    public enum SeriesOrientation
    {
        Horizontal
    }

    /// <summary>
    /// The mapper that plots each type, registered for the whole application.
    /// </summary>
    public static class Charting
    {
        private static readonly Dictionary<Type, object> Configurations = new Dictionary<Type, object>();

        public static void For<T>(object config)
        {
            Configurations[typeof(T)] = config;
        }

        public static void For<T>(object config, SeriesOrientation orientation)
        {
            For<T>(config);
        }
    }
}

namespace LiveCharts.Configurations
{
    /// <summary>
    /// Tells how an item of type T gives its X and Y.
    /// </summary>
    public class CartesianMapper<T>
    {
        public Func<T, double> XFunc { get; private set; }
        public Func<T, double> YFunc { get; private set; }

        public CartesianMapper<T> X(Func<T, double> x)
        {
            XFunc = x;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> y)
        {
            YFunc = y;
            return this;
        }
    }

    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>()
        {
            return new CartesianMapper<T>();
        }
    }
}

namespace LiveCharts.Defaults
{
    /// <summary>
    /// One candle: open, high, low and close.
    /// </summary>
    public class OhlcPoint
    {
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }

        public OhlcPoint(double open, double high, double low, double close)
        {
            Open = open;
            High = high;
            Low = low;
            Close = close;
        }
    }
}
