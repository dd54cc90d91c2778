using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// The shared UI heartbeat of all editor windows: one tick each second on the UI thread.
    /// </summary>
    internal static class FeedbackTimer
    {
        private static Timer _timer;

        /// <summary>
        /// Number of ticks since the timer first started.
        /// </summary>
        public static uint Ticks { get; private set; }

        public static event EventHandler TimerTick;

        public static void StartTimer()
        {
            if (_timer == null)
            {
                _timer = new Timer();
                _timer.Interval = 1000;
                _timer.Tick += OnTick;
            }
            _timer.Start();
        }

        public static void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
        }

        private static void OnTick(object sender, EventArgs e)
        {
            Ticks++;
            TimerTick?.Invoke(null, e);
        }
    }
}
