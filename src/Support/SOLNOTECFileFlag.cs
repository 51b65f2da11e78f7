using System;
using Crestron.SimplSharp.CrestronIO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Set while a file exists, checked every few seconds once started.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        /// <summary>
        /// Seconds between checks.
        /// </summary>
        public const int cSeconds = 3;

        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        private readonly string path;
        private SOLNOTECPolling polling;
        private volatile bool set;

        public SOLNOTECFileFlag(string directory, string name)
        {
            path = directory + name;
        }

        /// <summary>
        /// The file existed at the last check.
        /// </summary>
        public bool isSet => set;

        /// <summary>
        /// Check now, then every cSeconds.
        /// </summary>
        public void Start()
        {
            check();
            polling = new SOLNOTECPolling { onException = onException, onTimedout = check };
            polling.Start(cSeconds);
        }

        public void Dispose()
        {
            polling?.Dispose();
        }

        private void check()
        {
            bool now;
            try
            {
                now = File.Exists(path);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(SOLNOTECFileFlag)}.{nameof(check)}() {path}", ex);
                return;
            }

            if (now == set)
            {
                return;
            }

            set = now;
            onChanged?.Invoke(now);
        }
    }
}
