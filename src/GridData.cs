/*
 * Holds one lap's record: start and end times, LapNum, LapTime as a number and as text, Vmax and
 * TimeOverVmax, and start and end indices, each with a public getter and setter.
 */
namespace VideoSplit
{
	public class GridData
	{
		public double StartTime { get; set; }
		public double EndTime { get; set; }
		public int LapNum { get; set; }
		public double LapTime { get; set; }
		public string LapTimeString { get; set; }
		public double Vmax { get; set; }
		public double TimeOverVmax { get; set; }
		public int StartIndex { get; set; }
		public int EndIndex { get; set; }
		/// <summary>
		/// Copies each argument into its matching property without checks, so values are kept
		/// exactly as given.
		/// </summary>
		public GridData(double startTime,
			double endTime,
			int lapNum,
			double lapTime,
			string lapTimeString,
			double vmax,
			double timeOverVmax,
			int startIndex,
			int endIndex)
		{
			StartTime = startTime;
			EndTime = endTime;
			LapNum = lapNum;
			LapTime = lapTime;
			LapTimeString = lapTimeString;
			Vmax = vmax;
			TimeOverVmax = timeOverVmax;
			StartIndex = startIndex;
			EndIndex = endIndex;
		}
	}
}
