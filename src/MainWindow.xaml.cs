using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;

namespace VideoSplit
{
	/// <summary>
	/// Main window. Its public fields hold the loaded session and the reference lap that the
	/// Setup and Graph windows read and set.
	/// </summary>
	public partial class MainWindow : Window
	{
		// Reference lap, read for the Graph window
		public List<double> compLapX = new List<double>();
		public List<double> compLapY = new List<double>();
		public List<double> compLapUTC = new List<double>();
		public List<double> compLapSpeed = new List<double>();
		public List<double> compLapThrottle = new List<double>();
		public List<double> compLapGear = new List<double>();
		public List<double> compLapRpm = new List<double>();
		// Samples of the fastest lap
		public List<double> lapSpeed = new List<double>();
		public List<double> lapThrottle = new List<double>();
		public List<double> lapGear = new List<double>();
		public List<double> lapRpm = new List<double>();
		public StartFinish startFinish = new StartFinish();
		public double baseLat, baseLong, ratio = 1, lapFrac, vboLogRate = 10, graphDuration;
		public string fastestLapTime = "", destinationFolder, backupFolder, promoVideoFile, referenceLapFile;
		public List<string> channelNames = new List<string>();
		public int numChan, gearPos = -1, throttlePos = -1, rpmPos = -1;
		string[] args;

		public MainWindow(string[] args)
		{
			InitializeComponent();
			this.args = args;
			destinationFolder = Properties.Settings.Default.destinationFolder;
			backupFolder = Properties.Settings.Default.backupFolder;
			promoVideoFile = Properties.Settings.Default.promoVideo;
			referenceLapFile = Properties.Settings.Default.referenceLap;
			graphDuration = Properties.Settings.Default.graphDuration;
		}

		private void setupButton_Click(object sender, RoutedEventArgs e)
		{
			Setup setup = new Setup(this);
			setup.Owner = this;
			setup.ShowDialog();
			// Setup only sets the settings; without this they are lost at exit.
			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Runs ffmpeg from PATH on arg and waits for it; the span is skipped when both times are
		/// zero, which converts the whole input.
		/// </summary>
		public void ffMpeg2(string arg, string splitStartTime, string splitDuration)
		{
			string span = "";
			if (splitStartTime != "00:00:00.00" || splitDuration != "00:00:00.00")
			{
				span = "-ss " + splitStartTime + " -t " + splitDuration + " ";
			}
			ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-y " + span + arg);
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			try
			{
				using (Process ffmpeg = Process.Start(info))
				{
					ffmpeg.WaitForExit();
					if (ffmpeg.ExitCode != 0)
					{
						statusLabel.AppendText("Error - ffmpeg exited with code " + ffmpeg.ExitCode + "\r\n");
					}
				}
			}
			catch (Exception ex)
			{
				statusLabel.AppendText("Error - cannot start ffmpeg: " + ex.Message + "\r\n");
			}
		}

		// Index of a channel name, ignoring case, else -1
		public int locateParams(string name, List<string> channelNames)
		{
			return channelNames.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Reads a .vbo header up to and including "[data]", filling channelNames from the line
		/// under "[column names]"; numChan is 0 when there is none.
		/// </summary>
		public void readCompFileHeader(StreamReader sr, List<string> channelNames)
		{
			channelNames.Clear();
			string line;
			while ((line = sr.ReadLine()) != null && line.Trim() != "[data]")
			{
				if (line.Trim() == "[column names]")
				{
					channelNames.AddRange((sr.ReadLine() ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
				}
			}
			numChan = channelNames.Count;
		}

		/// <summary>
		/// True when the segment from (x1, y1) to (x2, y2) crosses the gate from (startx, starty)
		/// to (endx, endy); lapFrac is then the seconds from the crossing to (x2, y2).
		/// </summary>
		public bool virtualGate(double starty, double endy, double startx, double endx, double x2, double y2, double x1, double y1)
		{
			double d = (x2 - x1) * (endy - starty) - (y2 - y1) * (endx - startx);
			if (d == 0)
				return false;
			// f: part of the segment before the crossing; g: where along the gate it lies
			double f = ((startx - x1) * (endy - starty) - (starty - y1) * (endx - startx)) / d;
			double g = ((startx - x1) * (y2 - y1) - (starty - y1) * (x2 - x1)) / d;
			if (f <= 0 || f > 1 || g < 0 || g > 1)
				return false;
			lapFrac = (1 - f) / vboLogRate;
			return true;
		}

		// m:ss.ss, so 83.456 gives "1:23.46"
		public string secondsToLapTime(double seconds)
		{
			seconds = Math.Round(seconds, 2);
			int mins = (int)(seconds / 60);
			return mins + ":" + (seconds - mins * 60).ToString("00.00", CultureInfo.InvariantCulture);
		}
	}
}
