// Small replacement for the outside timer library (ITimer / Timer), which can't be had here.
namespace Timers
{
    /// <summary>
    /// System.Timers.Timer behind the ITimer interface.
    /// </summary>
    public class Timer : System.Timers.Timer, ITimer
    {
    }
}
