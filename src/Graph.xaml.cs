using System.Collections.Generic;
using System.Windows;
using OxyPlot.Series;
using System.Windows.Media.Imaging;
using System;
using System.ComponentModel;
using OxyPlot;
using System.IO;
using System.Linq;

namespace VideoSplit
{
	/*
	 * 	Graph window displayed to user
	 * 
	 *  Contains 4 plot modules (oxyplot)
	 * 
	 */

	public partial class Graph : Window, INotifyPropertyChanged
	{
		public bool waitingForRender = false;
		MainWindow window;
		public Graph(MainWindow mainwindow)
		{
			InitializeComponent();
			window = mainwindow;
		}

		public IList<DataPoint> Points1 { get; private set; }
		public IList<DataPoint> Points2 { get; private set; }
		public IList<DataPoint> Points3 { get; private set; }
		public IList<DataPoint> Points4 { get; private set; }
		public IList<DataPoint> Points5 { get; private set; }
		public IList<DataPoint> Points6 { get; private set; }
		public IList<DataPoint> Points7 { get; private set; }
		public IList<DataPoint> Points8 { get; private set; }

		void Button_Click(object sender, RoutedEventArgs e)
		{

		}


		public event PropertyChangedEventHandler PropertyChanged;

		// mainW_ContentRendered - updates speed, throttle, gear, RPM lines and axis display/format.
		private void mainW_ContentRendered(Object sender, EventArgs e)
		{
			// Find the start and end of the comparison lap
			int i = 1;
			bool start = false;
			bool end = false;
			int startIndex = 0;
			double dist = 0;
			double lastSpeed = 0;
			double dist2 = 0;
			double lastSpeed2 = 0;
			double speed = 0;
			double lapStartTime = 0;
			double lapEndTime = 0;
			double seconds;
			double mins;
			double secs;
			double y1 = 0;
			double x1 = 0;
			double y2 = 0;
			double x2 = 0;
			double startx;
			double starty;
			double endx;
			double endy;
			// Starts at 1 because each step tests the segment from point i-1 to i. Stops once a
			// second gate crossing is found.
			for (i = 1; i < window.compLapX.Count - 1 && !end; i++)
			{
				// Time is read as hhmmss.ss. For example, 123456.78 gives 12*3600 + 34*60 + 56.78
				// = 45296.78 seconds.
				string strTime = window.compLapUTC[i].ToString("000000.00");
				secs = Convert.ToDouble(strTime.Substring(4, 5));
				mins = Convert.ToInt16(strTime.Substring(2, 2));
				seconds = Convert.ToInt16(strTime.Substring(0, 2)) * 60 * 60 + mins * 60 + secs;
				y1 = window.compLapY[i - 1];
				x1 = window.compLapX[i - 1];
				y2 = window.compLapY[i];
				x2 = window.compLapX[i];
				// latm10/longm10 and latitude/longitude are the two gate ends, scaled like the lap
				// points so virtualGate compares the same units.
				startx = (window.startFinish.latm10 - window.baseLat) * 1853.3404;
				starty = ((window.startFinish.longm10 - window.baseLong) * 1853.3404) * window.ratio;
				endx = (window.startFinish.latitude - window.baseLat) * 1853.3404;
				endy = ((window.startFinish.longitude - window.baseLong) * 1853.3404) * window.ratio;
				if ((starty - endy) != 0)
				{
					// The first crossing sets startIndex and the start time, and the second ends
					// the loop. virtualGate sets lapFrac to the seconds from the crossing to point i,
					// so each time minus lapFrac is the crossing time.
					if (window.virtualGate(starty, endy, startx, endx, x2, y2, x1, y1))
					{
						if (start == false) { startIndex = i; start = true; lapStartTime = seconds - window.lapFrac; } else { end = true; lapEndTime = seconds - window.lapFrac; }
					}
				}

			}

			double fastestLap = lapEndTime - lapStartTime;
			string lapTime = window.secondsToLapTime(fastestLap);

			// The red (driver) time comes from the main window, and the blue (reference) time from
			// the crossings above.
			lapTimeLabel.Content = "Lap Time " + window.fastestLapTime;
			ProLapTimeLabel.Content = "Pro Lap Time " + lapTime;

			#region Plot Comparison Lap and Fastest Lap points
			// Clear graph points to be populated
			Points1 = new List<DataPoint>();
			Points2 = new List<DataPoint>();
			Points3 = new List<DataPoint>();
			Points4 = new List<DataPoint>();
			Points5 = new List<DataPoint>();
			Points6 = new List<DataPoint>();
			Points7 = new List<DataPoint>();
			Points8 = new List<DataPoint>();
			//
			dist = 0;
			speed = 0;
			double accel = 0;
			// Seconds per sample; for example, a 10 Hz log gives 0.1 s.
			double logInterval = 1 / window.vboLogRate;
			List<double> lapDists = new List<double>();  // List of lap distances in meters
			for (i = 0; i < window.lapSpeed.Count() - 1; i++)
			{
				// km/h to m/s, so 36 km/h becomes 10 m/s.
				speed = window.lapSpeed[i] / 3.6;
				// Seeding lastSpeed on the first sample avoids a false jump from zero.
				if (lastSpeed == 0)
					lastSpeed = speed;
				accel = (speed - lastSpeed) / logInterval;    // Accelerations from Speeds
				// For example, 10 m/s after 9 m/s at 0.1 s gives accel 10 and a step of 1.0 + 0.05
				// = 1.05 m.
				dist = dist + speed * logInterval + 0.5 * accel * logInterval * logInterval;       // Calculate distance from derived speeds
				lapDists.Add(dist);
				// Stationary samples still count toward the distance but are not plotted.
				if (speed != 0)
					Points1.Add(new DataPoint(dist, window.lapSpeed[i]));
				if (speed != 0)
					Points3.Add(new DataPoint(dist, window.lapThrottle[i]));
				if (speed != 0)
					Points5.Add(new DataPoint(dist, window.lapGear[i]));
				if (speed != 0)
					Points7.Add(new DataPoint(dist, window.lapRpm[i]));
				lastSpeed = speed;
			}

			int max = window.compLapSpeed.Count() - startIndex - 1;
			for (i = 0; i < max; i++)
			{
				// Reference data is read from the first gate crossing onward.
				speed = window.compLapSpeed[i + startIndex] / 3.6;
				if (lastSpeed2 == 0)
					lastSpeed2 = speed;
				accel = (speed - lastSpeed2) / logInterval;
				dist2 = dist2 + speed * logInterval + 0.5 * accel * logInterval * logInterval;
				// Reference points past the driver lap's total distance are dropped, so both
				// traces share one x range.
				if (dist2 < dist)
				{
					if (speed != 0)
						Points2.Add(new DataPoint(dist2, window.compLapSpeed[i + startIndex]));
					if (speed != 0)
						Points4.Add(new DataPoint(dist2, window.compLapThrottle[i + startIndex]));
					if (speed != 0)
						Points6.Add(new DataPoint(dist2, window.compLapGear[i + startIndex]));
					if (speed != 0)
						Points8.Add(new DataPoint(dist2, window.compLapRpm[i + startIndex]));
				}
				lastSpeed2 = speed;
			}
			// The lists were replaced rather than filled in place, so each binding needs its own
			// notification.
			PropertyChanged(this, new PropertyChangedEventArgs("Points1"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points2"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points3"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points4"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points5"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points6"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points7"));
			PropertyChanged(this, new PropertyChangedEventArgs("Points8"));
			#endregion

			// Found that without returning to the dispatcher, it hangs waiting for more
			// calculations
			this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);

			// Render the graphs to a PNG file at 100% scale, which will get muxed into video file
			double dpiX, dpiY;

			PresentationSource source = PresentationSource.FromVisual(this);
			dpiX = 96.0;
			dpiY = 96.0;
			if (source != null)
			{
				dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
				dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
				if (dpiX < 96) dpiX = 96;
				if (dpiY < 96) dpiY = 96;
			}

			// Scale to 100% for graphics pixels are actual pixels
			double scaleX = source.CompositionTarget.TransformToDevice.M11;
			double scaleY = source.CompositionTarget.TransformToDevice.M22;

			// Resize overall window to leave no black space
			mainW.Height = (1080 / scaleY) + 36;		// Strange adjustments -- without sometimes clips top left
			mainW.Width = (1920 / scaleX) + 15;
			this.graph.Width = (1920 / scaleX);
			// Each plot gets a quarter of 1080 pixels. At scale 1.25 that is 864 DIPs, with split
			// 216 and max2 648.
			double split = ((1080 / scaleY) / 4);
			double max2 = ((1080 / scaleY) - split);
			// Set main grids to render in the positons we want
			this.grid1.Margin = new Thickness(0, 0, 0, max2);
			this.grid2.Margin = new Thickness(0, split, 0, split * 2);
			this.grid3.Margin = new Thickness(0, split * 2, 0, split);
			this.grid4.Margin = new Thickness(0, max2, 0, 0);

			// At scale 1.25 (120 dpi), the 1536-DIP layout maps to exactly 1920 pixels.
			RenderTargetBitmap rtb = new RenderTargetBitmap(1920, 1080, dpiX, dpiY, System.Windows.Media.PixelFormats.Pbgra32);

			// Wait for the Dispatcher to reach ContextIdle priority - this indicates that all layout processing has finished
			this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);

			// Rendered only after the wait above, so the new sizes and margins are already laid
			// out.
			rtb.Render(graph);

			PngBitmapEncoder encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(rtb));
			string folder = "c:\\temp";
			if (!Directory.Exists(folder))
			{
				try
				{
					Directory.CreateDirectory(folder);
				}
				catch
				{
					MessageBox.Show("Error - Cannot create directory c:\\temp");
					Close();
					return;
				}
			}
			// Overwrites the same file on each run.
			using (Stream stm = File.Create("c:\\temp\\videoGraph.png"))
			{
				encoder.Save(stm);
			}
			// Close this window after rendering desired output file
			Close();
		}
	}
}
