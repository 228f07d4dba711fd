// Stands in for OxyPlot.Wpf, which the package registry does not serve: only the members that
// Graph.xaml uses. A Plot draws its title and each LineSeries' DataPoints as a plain polyline,
// scaled from the points' range to the control's size, with no axes or legend.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
	[ContentProperty("Series")]
	public class Plot : FrameworkElement
	{
		public Plot()
		{
			Series = new ObservableCollection<LineSeries>();
			Series.CollectionChanged += seriesChanged;
		}

		public string Title { get; set; }

		public ObservableCollection<LineSeries> Series { get; }

		// The series are logical children, so they inherit the window's DataContext for their bindings.
		protected override IEnumerator LogicalChildren
		{
			get { return Series.GetEnumerator(); }
		}

		void seriesChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
				foreach (LineSeries series in e.OldItems)
					RemoveLogicalChild(series);
			if (e.NewItems != null)
				foreach (LineSeries series in e.NewItems)
					AddLogicalChild(series);
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
			FormattedText title = new FormattedText(Title ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface("Segoe UI"), 16, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
			dc.DrawText(title, new Point((RenderSize.Width - title.Width) / 2, 0));

			DataPoint[][] lines = Series.Select(s => (s.ItemsSource ?? new DataPoint[0]).OfType<DataPoint>().ToArray()).ToArray();
			DataPoint[] all = lines.SelectMany(l => l).ToArray();
			if (all.Length == 0)
				return;
			double minX = all.Min(p => p.X), minY = all.Min(p => p.Y);
			double rangeX = all.Max(p => p.X) - minX, rangeY = all.Max(p => p.Y) - minY;
			double top = title.Height, height = Math.Max(RenderSize.Height - top, 0);
			for (int k = 0; k < lines.Length; k++)
			{
				if (lines[k].Length < 2)
					continue;
				Point[] points = lines[k].Select(p => new Point(
					rangeX > 0 ? (p.X - minX) / rangeX * RenderSize.Width : 0,
					top + (rangeY > 0 ? (1 - (p.Y - minY) / rangeY) * height : height / 2))).ToArray();
				StreamGeometry geometry = new StreamGeometry();
				using (StreamGeometryContext context = geometry.Open())
				{
					context.BeginFigure(points[0], false, false);
					context.PolyLineTo(points.Skip(1).ToList(), true, false);
				}
				dc.DrawGeometry(null, new Pen(new SolidColorBrush(Series[k].Color), 1), geometry);
			}
		}
	}

	public class LineSeries : FrameworkElement
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
			"ItemsSource", typeof(IEnumerable), typeof(LineSeries), new PropertyMetadata(null, itemsSourceChanged));

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public Color Color { get; set; }

		// A new list redraws the plot that holds this series.
		static void itemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			Plot plot = LogicalTreeHelper.GetParent(d) as Plot;
			if (plot != null)
				plot.InvalidateVisual();
		}
	}
}
