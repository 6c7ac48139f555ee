// Stand-in for the Crestron SDK's CTimer, which no registry serves, on System.Threading.Timer.
// Times are in milliseconds.
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallbackFunction(object userSpecific);

    public class CTimer
    {
        private readonly Timer timer;

        // Starts a one-shot timer.
        public CTimer(CTimerCallbackFunction callbackFunction, long dueTime)
        {
            timer = new Timer(o => callbackFunction(null), null, dueTime, Timeout.Infinite);
        }

        // Re-arms the timer one-shot.
        public void Reset(long dueTime)
        {
            timer.Change(dueTime, Timeout.Infinite);
        }

        // Restarts the timer, repeating every repeatPeriod.
        public void Reset(long dueTime, long repeatPeriod)
        {
            timer.Change(dueTime, repeatPeriod);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
