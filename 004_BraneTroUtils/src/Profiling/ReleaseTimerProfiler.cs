/*
 * Wraps one System.Timers.Timer in a Component, forwarding its settings and its Start, Stop and
 * Close calls, and re-raises its Elapsed event through OnElapsed. Handlers attach to this
 * wrapper's own list, and each tick reaches them with the wrapper, not the inner timer, as sender.
 */
using System.Timers;

namespace BraneTro.Utils.Profiling
{
    internal sealed class ReleaseTimerProfiler : System.ComponentModel.Component, ITimerProfiler
    {
        private readonly Timer m_timer;
        /// <summary>
        /// Read at each tick, so handlers added after the timer has started still get later ticks.
        /// </summary>
        private ElapsedEventHandler m_eventHandler;

        public ReleaseTimerProfiler()
        {
            m_timer = new Timer();
            m_timer.Elapsed += OnElapsed;
        }

        public ReleaseTimerProfiler(double interval)
        {
            m_timer = new Timer(interval);
            m_timer.Elapsed += OnElapsed;
        }

        /// <summary>
        /// Disposes the inner timer only on an explicit Dispose, not during a finalizer pass.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                m_timer.Dispose();
        }

        public bool AutoReset
        {
            get { return m_timer.AutoReset; }
            set { m_timer.AutoReset = value; }
        }

        public bool Enabled
        {
            get { return m_timer.Enabled; }
            set { m_timer.Enabled = value; }
        }

        public double Interval
        {
            get { return m_timer.Interval; }
            set { m_timer.Interval = value; }
        }

        public event ElapsedEventHandler Elapsed
        {
            add { m_eventHandler += value; }
            remove { m_eventHandler -= value; }
        }

        /// <summary>
        /// Forwards to the inner timer, so the wrapper's own Component site storage is never used.
        /// </summary>
        public override System.ComponentModel.ISite Site
        {
            get { return m_timer.Site; }
            set { m_timer.Site = value; }
        }

        public System.ComponentModel.ISynchronizeInvoke SynchronizingObject
        {
            get { return m_timer.SynchronizingObject; }
            set { m_timer.SynchronizingObject = value; }
        }

        public void BeginInit()
        {
            m_timer.BeginInit();
        }

        /// <summary>
        /// Closes only the inner timer; the wrapper itself is left undisposed.
        /// </summary>
        public void Close()
        {
            m_timer.Close();
        }

        public void EndInit()
        {
            m_timer.EndInit();
        }

        public void Start()
        {
            m_timer.Start();
        }

        public void Stop()
        {
            m_timer.Stop();
        }

        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            m_eventHandler?.Invoke(this, e);
        }
    }
}
