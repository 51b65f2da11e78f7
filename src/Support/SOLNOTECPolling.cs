using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every interval on a thread of its own, the first time after one interval.
    /// Failures in a row double the interval up to backoffMaximum; a success resets it.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Owner given to every poller made while it is set.
        /// </summary>
        public static object ambient;
        private static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();

        /// <summary>
        /// Owner of this poller, for release.
        /// </summary>
        public object scope = ambient;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;
        public bool lowPriority = true;
        /// <summary>
        /// Longest interval in seconds while failing; zero or less means no backoff.
        /// </summary>
        public int backoffMaximum;

        private readonly object sync = new object();
        private int seconds;
        private int failures;
        private bool disposed;
        private Thread thread;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public SOLNOTECPolling()
        {
            lock (live)
            {
                live.Add(this);
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Start calling onTimedout every seconds.
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECPolling)}.{nameof(Start)}({seconds})");

            lock (sync)
            {
                if (disposed || thread != null)
                {
                    return;
                }

                this.seconds = seconds;
                thread = new Thread(run)
                {
                    IsBackground = true,
                    Name = nameof(SOLNOTECPolling),
                    Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
                };
                thread.Start();
            }
        }

        /// <summary>
        /// Count a failure, which lengthens the following intervals.
        /// </summary>
        public void Failed()
        {
            lock (sync)
            {
                ++failures;
            }
        }

        /// <summary>
        /// Count a success, which restores the interval.
        /// </summary>
        public void Succeeded()
        {
            lock (sync)
            {
                failures = 0;
            }
        }

        /// <summary>
        /// Stop polling; no call starts after this.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECPolling)}.{nameof(Dispose)}()");

            lock (sync)
            {
                disposed = true;
                Monitor.PulseAll(sync);
            }

            lock (live)
            {
                live.Remove(this);
            }
        }

        /// <summary>
        /// Dispose every poller of scope.
        /// </summary>
        public static void release(object scope)
        {
            List<SOLNOTECPolling> owned;

            lock (live)
            {
                owned = live.FindAll(p => p.scope == scope);
                if (ambient == scope)
                {
                    ambient = null;
                }
            }

            foreach (var p in owned)
            {
                p.Dispose();
            }
        }

        /// <summary>
        /// Seconds to wait: seconds * 2^(failures - 1) after failures, at most backoffMaximum.
        /// </summary>
        private int interval()
        {
            if (failures == 0 || backoffMaximum <= 0)
            {
                return seconds;
            }

            long s = seconds;
            for (var i = 1; i < failures && s < backoffMaximum; ++i)
            {
                s *= 2;
            }

            return (int) Math.Min(s, backoffMaximum);
        }

        private void run()
        {
            while (true)
            {
                lock (sync)
                {
                    if (!disposed)
                    {
                        Monitor.Wait(sync, TimeSpan.FromSeconds(interval()));
                    }

                    if (disposed)
                    {
                        return;
                    }
                }

                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"{nameof(SOLNOTECPolling)}.{nameof(run)}()", ex);
                }
            }
        }
    }
}
