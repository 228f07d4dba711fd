/*
 * Holds a named position as latitude and longitude, along with latm10 and longm10 values.
 */
namespace VideoSplit
{
    public class StartFinish
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
        public double latm10 { get; set; }
        public double longm10 { get; set; }
        public string name { get; set; }
    }
}
