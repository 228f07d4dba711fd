using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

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
		// The loaded session: its file, its video files' stem and extension, and its laps
		string vboFile;
		List<string> aviFile = new List<string>();
		List<double> aviIndex = new List<double>();
		List<double> aviTime = new List<double>();
		GridData fastestLap;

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

		// A .vbo file named at the start is loaded, and with auto load split, or every .vbo file
		// in its folder with process all as well.
		private void mainWindow_ContentRendered(object sender, EventArgs e)
		{
			if (args.Length == 0 || !File.Exists(args[0]) || !args[0].EndsWith(".vbo", StringComparison.OrdinalIgnoreCase))
				return;
			bool autoLoad = Properties.Settings.Default.autoLoad;
			string[] files = new[] { args[0] };
			if (autoLoad && Properties.Settings.Default.processAll)
				files = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(args[0])), "*.vbo");
			foreach (string file in files)
			{
				loadVbo(file);
				if (autoLoad)
					split();
			}
		}

		private void openButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = "vbo files (*.vbo)|*.vbo|All files (*.*)|*.*";
			dlg.DefaultExt = ".vbo";
			if (dlg.ShowDialog() == true)
				loadVbo(dlg.FileName);
		}

		private void splitButton_Click(object sender, RoutedEventArgs e)
		{
			split();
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
		/// Reads a .vbo file, finds its laps at the start/finish gate and keeps the fastest for
		/// the split and the graph.
		/// </summary>
		void loadVbo(string file)
		{
			vboFile = file;
			fastestLap = null;
			lapGrid.ItemsSource = null;
			status("Loading " + file);
			List<double[]> rows = readVbo(file);
			if (rows == null)
			{
				status("Error - no channels in " + file);
				return;
			}

			// The gate and the video files stand in the header too.
			startFinish = new StartFinish();
			aviFile.Clear();
			string section = "";
			foreach (string header in File.ReadLines(file).Select(l => l.Trim()).TakeWhile(l => l != "[data]"))
			{
				if (header.StartsWith("["))
					section = header;
				else if (section == "[laptiming]" && header.StartsWith("Start "))
				{
					// Longitude and latitude of one end, then of the other, then "¬ name"
					string[] gate = header.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					startFinish.longm10 = double.Parse(gate[1], CultureInfo.InvariantCulture);
					startFinish.latm10 = double.Parse(gate[2], CultureInfo.InvariantCulture);
					startFinish.longitude = double.Parse(gate[3], CultureInfo.InvariantCulture);
					startFinish.latitude = double.Parse(gate[4], CultureInfo.InvariantCulture);
					startFinish.name = string.Join(" ", gate.Skip(6));
				}
				else if (section == "[avifile]" && header != "")
					aviFile.Add(header);
			}

			List<double> lat = column(rows, locateParams("lat", channelNames));
			List<double> lng = column(rows, locateParams("long", channelNames));
			List<double> time = column(rows, locateParams("time", channelNames)).Select(toSeconds).ToList();
			List<double> speed = column(rows, locateParams("velocity", channelNames));
			aviIndex = column(rows, locateParams("avifileindex", channelNames));
			aviTime = column(rows, locateParams("avitime", channelNames));
			locateCanParams();
			baseLat = lat.FirstOrDefault();
			baseLong = lng.FirstOrDefault();
			ratio = Math.Cos(baseLat / 60 * Math.PI / 180);
			List<double> x = toX(lat), y = toY(lng);
			if (time.Count > 1)
				vboLogRate = Math.Round(1 / (time[1] - time[0]));

			// The gate scaled as Graph scales it; each crossing is at time(i) - lapFrac.
			double startx = (startFinish.latm10 - baseLat) * 1853.3404;
			double starty = ((startFinish.longm10 - baseLong) * 1853.3404) * ratio;
			double endx = (startFinish.latitude - baseLat) * 1853.3404;
			double endy = ((startFinish.longitude - baseLong) * 1853.3404) * ratio;
			List<int> crossings = new List<int>();
			List<double> crossingTimes = new List<double>();
			for (int i = 1; i < x.Count; i++)
			{
				if (virtualGate(starty, endy, startx, endx, x[i], y[i], x[i - 1], y[i - 1]))
				{
					crossings.Add(i);
					crossingTimes.Add(time[i] - lapFrac);
				}
			}

			List<GridData> laps = new List<GridData>();
			for (int k = 1; k < crossings.Count; k++)
			{
				int top = crossings[k - 1];
				for (int i = top; i < crossings[k]; i++)
					if (speed[i] > speed[top])
						top = i;
				double lapTime = crossingTimes[k] - crossingTimes[k - 1];
				laps.Add(new GridData(crossingTimes[k - 1], crossingTimes[k], k, lapTime, secondsToLapTime(lapTime),
					speed[top], time[top] - crossingTimes[k - 1], crossings[k - 1], crossings[k]));
			}
			if (laps.Count == 0)
			{
				status("Error - fewer than two gate crossings, no whole lap in " + file);
				return;
			}
			lapGrid.ItemsSource = laps;

			fastestLap = laps.OrderBy(l => l.LapTime).First();
			fastestLapTime = fastestLap.LapTimeString;
			int count = fastestLap.EndIndex - fastestLap.StartIndex + 1;
			lapSpeed = speed.GetRange(fastestLap.StartIndex, count);
			lapThrottle = column(rows, throttlePos).GetRange(fastestLap.StartIndex, count);
			lapGear = column(rows, gearPos).GetRange(fastestLap.StartIndex, count);
			lapRpm = column(rows, rpmPos).GetRange(fastestLap.StartIndex, count);
			status(laps.Count + " laps found, the fastest is lap " + fastestLap.LapNum + " in " + fastestLapTime);
		}

		/// <summary>
		/// Backs up the session when Setup asks for it, then cuts the fastest lap out of its video.
		/// </summary>
		void split()
		{
			if (fastestLap == null || aviFile.Count < 2)
			{
				status("Error - nothing to split");
				return;
			}
			string sourceFolder = Path.GetDirectoryName(vboFile);
			if (Properties.Settings.Default.backupCheckBox)
			{
				foreach (string file in new[] { vboFile }.Concat(aviIndex.Distinct().Select(videoFile)))
				{
					status("Backing up " + file + " to " + backupFolder);
					try
					{
						File.Copy(file, Path.Combine(backupFolder, Path.GetFileName(file)), true);
					}
					catch (Exception ex)
					{
						status("Error - " + ex.Message);
					}
				}
			}

			string outFolder = destinationFolder;
			if (Properties.Settings.Default.autoLoad && Properties.Settings.Default.setDestinationToSource)
				outFolder = sourceFolder;
			string output = Path.Combine(outFolder, Path.GetFileNameWithoutExtension(vboFile) + "_Lap" + fastestLap.LapNum + ".mp4");
			string video = videoFile(aviIndex[fastestLap.StartIndex]);
			string start = toFfmpegTime(aviTime[fastestLap.StartIndex] / 1000);
			// With the promo, the lap is cut to a clip of its own, and the joined file takes the lap's name.
			bool addPromo = Properties.Settings.Default.promoVideoCheckBox && File.Exists(promoVideoFile);
			string clip = addPromo ? Path.ChangeExtension(output, null) + "_clip.mp4" : output;
			if (Properties.Settings.Default.referenceLapCheckBox && File.Exists(referenceLapFile) && readReferenceLap())
			{
				// Graph writes its picture, which is laid over the graphDuration seconds after the lap.
				status("Drawing the graph against " + referenceLapFile);
				new Graph(this).ShowDialog();
				string lapTime = fastestLap.LapTime.ToString("0.00", CultureInfo.InvariantCulture);
				status("Cutting lap " + fastestLap.LapNum + " from " + video + " with the graph to " + clip);
				ffMpeg2("-i \"" + video + "\" -i \"c:\\temp\\videoGraph.png\" -filter_complex \"overlay=enable='gte(t," + lapTime + ")'\"" +
					" -async 1 -ar 48000 -video_track_timescale 12000 \"" + clip + "\"", start, toFfmpegTime(fastestLap.LapTime + graphDuration));
			}
			else
			{
				status("Cutting lap " + fastestLap.LapNum + " from " + video + " to " + clip);
				ffMpeg2("-i \"" + video + "\" -c copy \"" + clip + "\"", start, toFfmpegTime(fastestLap.LapTime));
			}
			if (addPromo)
			{
				string list = Path.ChangeExtension(clip, ".txt");
				File.WriteAllLines(list, new[] { clip, promoVideoFile }.Select(f => "file '" + f.Replace("'", "'\\''") + "'"));
				status("Adding the promo " + promoVideoFile + " to " + output);
				ffMpeg2("-f concat -safe 0 -i \"" + list + "\" -c copy \"" + output + "\"", "00:00:00.00", "00:00:00.00");
				File.Delete(list);
				if (File.Exists(output))
					File.Delete(clip);
			}
			status("Done " + output);
		}

		/// <summary>
		/// Reads the reference lap into the compLap lists for Graph, scaled as the loaded session.
		/// </summary>
		bool readReferenceLap()
		{
			status("Reading the reference lap " + referenceLapFile);
			List<double[]> rows = readVbo(referenceLapFile);
			if (rows == null)
			{
				status("Error - no channels in " + referenceLapFile);
				return false;
			}
			locateCanParams();
			compLapX = toX(column(rows, locateParams("lat", channelNames)));
			compLapY = toY(column(rows, locateParams("long", channelNames)));
			compLapUTC = column(rows, locateParams("time", channelNames));
			compLapSpeed = column(rows, locateParams("velocity", channelNames));
			compLapThrottle = column(rows, throttlePos);
			compLapGear = column(rows, gearPos);
			compLapRpm = column(rows, rpmPos);
			return true;
		}

		// The video file that avifileindex names: index 1 is <stem>_0001.<extension> beside the .vbo
		string videoFile(double index)
		{
			return Path.Combine(Path.GetDirectoryName(vboFile), aviFile[0] + "_" + index.ToString("0000") + "." + aviFile[1]);
		}

		// hh:mm:ss.ss for ffmpeg
		static string toFfmpegTime(double seconds)
		{
			return TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.ff");
		}

		// hhmmss.ss to seconds, as Graph reads it: 123456.78 gives 45296.78
		static double toSeconds(double utc)
		{
			return Math.Floor(utc / 10000) * 3600 + Math.Floor(utc / 100) % 100 * 60 + utc % 100;
		}

		// Metres from the first sample, as Graph scales the gate
		List<double> toX(List<double> lat)
		{
			return lat.Select(v => (v - baseLat) * 1853.3404).ToList();
		}

		List<double> toY(List<double> lng)
		{
			return lng.Select(v => ((v - baseLong) * 1853.3404) * ratio).ToList();
		}

		// One channel of the data rows, 0 where the file has no such channel
		static List<double> column(List<double[]> rows, int pos)
		{
			return rows.Select(row => pos < 0 ? 0 : row[pos]).ToList();
		}

		// Gear, throttle and rpm positions in channelNames: SQ6_ names first, then generic ones, else -1
		public void locateCanParams()
		{
			Func<string[], int> find = names => names.Select(n => locateParams(n, channelNames)).Where(pos => pos >= 0).DefaultIfEmpty(-1).First();
			gearPos = find(new[] { "SQ6_gear_pos", "gear" });
			throttlePos = find(new[] { "SQ6_PPS", "throttle" });
			rpmPos = find(new[] { "SQ6_RPM", "rpm", "revs" });
		}

		/// <summary>
		/// Reads a .vbo file's header and its data rows; null when it has no channels.
		/// </summary>
		List<double[]> readVbo(string file)
		{
			using (StreamReader sr = new StreamReader(file))
			{
				readCompFileHeader(sr, channelNames);
				if (numChan == 0)
					return null;
				List<double[]> rows = new List<double[]>();
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					string[] values = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (values.Length >= numChan)
						rows.Add(values.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
				}
				return rows;
			}
		}

		// A line in statusLabel, shown before the next long step starts
		void status(string line)
		{
			statusLabel.AppendText(line + "\r\n");
			statusLabel.ScrollToEnd();
			Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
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
						status("Error - ffmpeg exited with code " + ffmpeg.ExitCode);
					}
				}
			}
			catch (Exception ex)
			{
				status("Error - cannot start ffmpeg: " + ex.Message);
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
