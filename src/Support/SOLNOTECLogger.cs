using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands log messages to displayMessage while started.
    /// </summary>
    public class SOLNOTECLogger
    {
        /// <summary>
        /// The processor's user folder, where the debug flag files lie.
        /// </summary>
        public const string cDirectory = "/user/";

        /// <summary>
        /// Flag file that turns logging on for every module.
        /// </summary>
        public const string cModuleFlag = "SOLNOTEC.Debug";

        public Action<string> displayMessage;
        private volatile bool started;

        public void Start()
        {
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            if (started)
            {
                displayMessage?.Invoke(message);
            }
        }
    }
}
