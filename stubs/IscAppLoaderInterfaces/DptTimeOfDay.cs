// Small replacement for the host's app loader API (KNX time of day, DPT 10.001), which can't be had here.
namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// KNX time of day with an optional weekday.
    /// </summary>
    public struct DptTimeOfDay
    {
        public DptTimeOfDay(byte hour, byte minutes, byte seconds, DayOfWeek dayOfWeek)
        {
            Hour = hour;
            Minutes = minutes;
            Seconds = seconds;
            DayOfWeek = dayOfWeek;
        }

        public byte Hour { get; }

        public byte Minutes { get; }

        public byte Seconds { get; }

        public DayOfWeek DayOfWeek { get; }

        public override string ToString()
        {
            return $"{Hour:00}:{Minutes:00}:{Seconds:00} {DayOfWeek}";
        }
    }
}
