using System.Threading;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Blocks the calling thread for the fixed number of milliseconds given at construction each
    /// time Sleep is called.
    /// </summary>
    public class SleepService : ISleepService
    {
        private readonly int _interval;
        public SleepService(int interval)
        {
            _interval = interval;
        }

        public void Sleep()
        {
            Thread.Sleep(_interval);
        }
    }
}
