// Small replacement for the host's app loader API (KNX weekday of DPT 10.001), which can't be had here.
namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// KNX weekday; NoDay = no weekday given.
    /// </summary>
    public enum DayOfWeek
    {
        NoDay,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        Sunday
    }
}
