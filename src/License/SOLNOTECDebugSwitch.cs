/*
 * Decides whether debug logging is on by combining four sources: the atStart constructor argument,
 * a file flag named after the assembly, a shared module file flag, and an optional alsoOn hook
 * polled every 30 seconds. Start creates and starts the file flags and, when a hook is set, the
 * polling. Flag changes and hook changes both lead to evaluate, which recomputes the state under
 * the lock, prints each transition, starts the logger when turning on, and raises onChanged after
 * releasing the lock. Log writes only while IsOn is true, so turning off needs no logger shutdown.
 */
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    using SOLNOTEC.Support;

    public class SOLNOTECDebugSwitch : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        /// <summary>
        /// Must be assigned before Start, which sets up hook polling only when it is non-null. An
        /// exception from the hook counts as off.
        /// </summary>
        public Func<bool> alsoOn;
        private SOLNOTECLogger logger = new SOLNOTECLogger();
        private bool isOn;
        /// <summary>
        /// Shown until Start reads the real version, and used again when that lookup returns empty.
        /// </summary>
        private string version = "9.9.9";
        private readonly object sync = new object();

        private Assembly assembly;
        private string module;
        private bool atStart;
        private SOLNOTECFileFlag assemblyFlag;
        private SOLNOTECFileFlag moduleFlag;
        /// <summary>
        /// The last hook result seen; only a change in this value triggers evaluate.
        /// </summary>
        private bool hookOn;
        private SOLNOTECPolling polling;
        private bool disposed;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;

            // The initial state is set without onChanged. When atStart is true, logging stays on
            // for the life of the object, since evaluate ORs it in.
            IsOn = atStart;
            if (IsOn)
            {
                startLogger();
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Properties                                                        //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Logger.
        /// </summary>
        public SOLNOTECLogger Logger
        {
            get
            {
                return logger;
            }
            private set
            {
                logger = value;
            }
        }

        /// <summary>
        /// Flag is set.
        /// </summary>
        public bool IsOn
        {
            get
            {
                return isOn;
            }
            private set
            {
                isOn = value;
            }
        }

        /// <summary>
        /// Driver version.
        /// </summary>
        public string driverVersion
        {
            get
            {
                return version;
            }
            private set
            {
                version = value;
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECDebugSwitch)}.{nameof(Dispose)}(): disposing.");

            disposed = true;

            // Polling and both flags remain null if Start never ran, which the null-conditional
            // calls allow.
            polling?.Dispose();

            assemblyFlag?.Dispose();
            moduleFlag?.Dispose();
            Logger?.Stop();
        }

        /// <summary>
        /// Start this logger and watch for flag set and unset.
        /// </summary>
        public void Start()
        {
            var name = assembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);

            if (driverVersion == string.Empty) driverVersion = "9.9.9";
            onConsole?.Invoke($"{nameof(SOLNOTECDebugSwitch)}.{nameof(Start)}: " + name);
            // The version line is printed only for a switch that starts on; otherwise it appears
            // with the first transition.
            if (atStart) CrestronConsole.PrintLine(module + ": version \"" + driverVersion + "\"");

            // One flag is named after the assembly and the other uses the shared module flag name;
            // either one being set turns logging on.
            assemblyFlag = new SOLNOTECFileFlag(SOLNOTECLogger.cDirectory, name);
            moduleFlag = new SOLNOTECFileFlag(SOLNOTECLogger.cDirectory, SOLNOTECLogger.cModuleFlag);
            var flags = new SOLNOTECFileFlag[] { assemblyFlag, moduleFlag };

            foreach (var flag in flags)
            {
                // Handlers are attached before each flag starts, so no early change is missed.
                flag.onException = fileFlagException;
                flag.onChanged = flagChanged;
                flag.Start();
            }

            if (alsoOn == null)
            {
                return;
            }

            // Also watch hook for changes.
            // Should be fast, but on polling thread.

            polling = new SOLNOTECPolling();
            polling.lowPriority = false;
            polling.onException = pollingException;
            polling.onTimedout = checkHook;
            polling.Start(30);

            // Checked immediately, so an active hook counts without waiting 30 seconds for the
            // first poll.
            checkHook();
        }

        /// <summary>
        /// Notice changes in function return.
        /// </summary>
        private void checkHook()
        {
            if (disposed) return;

            var now = false;

            try
            {
                // A null hook result or an exception leaves now at false.
                now = alsoOn?.Invoke() ?? false;
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(SOLNOTECDebugSwitch)}.*()", ex);
            }
            if (now == hookOn) return;

            hookOn = now;
            evaluate();
        }

        /// <summary>
        /// Log message, if we are currently on.
        /// </summary>
        public void Log(string message)
        {
            if (IsOn) Logger.Log(message);
        }

        /// <summary>
        /// Notice change in file flag, and turn logging on or off.
        /// </summary>
        private void evaluate()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECDebugSwitch)}.{nameof(evaluate)}()");

            if (disposed) return;

            bool on;
            lock (sync)
            {
                // Any single source is enough; for example, hookOn alone turns logging on even
                // with both flags clear.
                on = atStart || hookOn || (assemblyFlag?.isSet ?? false) || (moduleFlag?.isSet ?? false);

                // No change means no console line and no onChanged.
                if (on == IsOn)
                {
                    return;
                }

                const string cOn = "on";
                const string cOff = "off";

                CrestronConsole.PrintLine($"{module}: version \"{driverVersion}\": turning logging {(on ? cOn : cOff)}");

                IsOn = on;
                // Turning off does not stop the logger, because Log checks IsOn before writing.
                if (on) startLogger();
            }

            // Raised outside the lock, so a handler that calls back into this object cannot
            // deadlock on sync.
            onChanged?.Invoke(on);
        }

        private void startLogger()
        {
            Logger.Start();
            // A display handler that is already installed is kept; display is assigned only when
            // none exists.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = display;
            }
        }

        private void fileFlagException(string where, Exception err)
        {
            onException?.Invoke(where, err);
        }

        private void flagChanged(bool _)
        {
            evaluate();
        }

        private void pollingException(string where, Exception err)
        {
            onException?.Invoke(where, err);
        }

        private void display(string message)
        {
            CrestronConsole.PrintLine(module + ": version \"" + message);
        }
    }
}
