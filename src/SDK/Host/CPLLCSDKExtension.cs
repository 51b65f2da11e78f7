using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.Generic.Triggers;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    ///     Drives initialization, debugging, the License Manager override and license activation.
    /// </summary>
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        /// <summary>
        ///     Links the device, the settings, debugging and the license of the driver.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="resources"></param>
        /// <param name="device"></param>
        /// <param name="settings"></param>
        /// <param name="module"></param>
        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
                : base(args, resources, "Extension")
        {
            // Assigned before the try block, so it holds this instance even when a later step
            // throws; Dispose hands it back through SOLNOTECPolling.release.
            SOLNOTECPolling.ambient = this;

            try
            {
                Entity = this;

                Base = this;

                Device = device;

                Settings = settings;

                _module = module;

                #region determineNativePools

                // nativePools always returns false, so useNativePools is always false whatever
                // args holds.
                useNativePools = nativePools(args);

                #endregion

                #region link debugging

                // The switch must be set first, because debugLogger, installed as onConsole next,
                // writes through debugger, and isTesting is read from its IsOn.
                setDebugSwitch(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));

                onConsole = debugLogger;

                isTesting = debugger.IsOn;

                // Settings.isTesting mirrors isTesting here and again in debuggingChange.
                Settings.isTesting = isTesting;

                if (!Settings.hasUi)
                {
                    removePropertiesUI();
                }

                if (onConsole != null)
                {
                    onConsole.Invoke(string.Format("establishProperties: {0} properties made", isTesting));
                }

                #endregion

                #region linkLicenseKey

                // establishDebugging starts the switch last, after its callbacks are wired; its
                // change handler can rewrite isTesting and Settings.isTesting from then on.
                establishLicense();
                establishDebugging();

                #endregion
            }
            catch (Exception e)
            {
                // Construction failures are reported, not rethrown, so the object may exist with
                // fields unset; Dispose uses null-conditional calls on license and debugger for
                // that reason.
                onException("extension.new", e);
            }
        }

        #region license state

        /// <summary>
        ///     License key of this driver
        /// </summary>
        private LicenseKey license;

        /// <summary>
        ///     The license key of this driver.
        /// </summary>
        /// <returns></returns>
        internal LicenseKey getLicenseKey()
        {
            return license;
        }

        /// <summary>
        ///     Sets the license key of this driver.
        /// </summary>
        /// <param name="key"></param>
        internal void setLicenseKey(LicenseKey key)
        {
            license = key;
        }

        /// <summary>
        ///     True when this driver is the License Manager, which fabricates the license itself.
        /// </summary>
        public bool isLicenseManager { get; private set; }

        /// <summary>
        ///     True when native pools are in use.
        /// </summary>
        public bool useNativePools { get; private set; }

        #endregion

        #region link state

        private readonly object linkedLock = new object();

        private SOLNOTECPolling linkedPolling;

        private int linkSequence;

        private Thread linkedThread;

        private int linkedCompleted;

        private volatile bool linkedStopped;

        private bool applyActionIsValidating = true;

        private bool applyConfigurationIsValidating;

        #endregion

        #region debugger

        /// <summary>
        ///     File based debugger.
        /// </summary>
        private SOLNOTECDebugSwitch debugger;

        /// <summary>
        ///     The file based debugger.
        /// </summary>
        /// <returns></returns>
        internal SOLNOTECDebugSwitch getDebugSwitch()
        {
            return debugger;
        }

        /// <summary>
        ///     Sets the file based debugger.
        /// </summary>
        /// <param name="debugSwitch"></param>
        internal void setDebugSwitch(SOLNOTECDebugSwitch debugSwitch)
        {
            debugger = debugSwitch;
        }

        /// <summary>
        ///     The extension's <see cref="SOLNOTECLogger" />.
        /// </summary>
        internal SOLNOTECLogger getLogger()
        {
            return debugger.Logger;
        }

        #endregion

        #region dispose

        /// <summary>
        ///     Release everything held by this extension.
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null)
            {
                onConsole("CPLLCSDKExtension.Dispose");
            }

            license?.Dispose();

            debugger?.Dispose();

            // unlink(true) sets linkedStopped, which nothing clears, so every later linkAgain
            // returns at once and a pending attempt is dropped.
            unlink(true);

            SOLNOTECPolling.release(this);

            base.Dispose();
        }

        /// <summary>
        ///     Starts a linked attempt with 60 second polling, until <see cref="linkDone" /> is called.
        /// </summary>
        /// <param name="link"></param>
        protected void linkAgain(Action link)
        {
            if (onConsole != null)
            {
                onConsole("CPLLCSDKExtension.linkAgain");
            }

            lock (linkedLock)
            {
                if (linkedStopped)
                {
                    return;
                }

				// This thread runs an attempt whose sequence an unlink on another thread has since
				// advanced, so the attempt is cancelled and its retry request is dropped instead
				// of building a new poller.
				if (linkedThread == Thread.CurrentThread && linkedCompleted != linkSequence)
				{
                    var c = this.onConsole;
                    if (c == null)
                    {
                        return;
                    }

                    c("linkAgain: skip - recovering");

                    return;
				}

                // Captured now; if unlink advances the sequence before the timeout fires,
                // linkAttempt sees the mismatch and does nothing.
                var sequence = linkSequence;

                // One poller is reused across calls, and a new one is made only on the first call
                // or after unlink has cleared it.
                var created = linkedPolling == null;

                if (created)
                {
                    linkedPolling = new SOLNOTECPolling();
                    linkedPolling.scope = this;
					linkedPolling.onException = onException;
					linkedPolling.backoffMaximum = 900;
				}

                // Replaced on every call, so the timeout always runs the latest link action with
                // the latest sequence.
                linkedPolling.onTimedout = () => linkAttempt(link, sequence);

                if (created)
                {
                    linkedPolling.Start(60);
                }

                linkedPolling.Failed();
            }
        }

        /// <summary>
        ///     Runs one linked attempt unless linking has stopped or a newer attempt has begun.
        /// </summary>
        /// <param name="link"></param>
        /// <param name="sequence"></param>
        private void linkAttempt(Action link, int sequence)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("linkAgain: onTimedout{0}", sequence));
            }

            lock (linkedLock)
            {
                // An attempt scheduled before the last unlink, or after stopping, is skipped.
                if (linkedStopped || sequence != linkSequence)
                {
                    return;
                }

                // Recording the thread and its sequence lets linkAgain and unlink on this same
                // thread tell they run inside the current attempt.
                linkedThread = Thread.CurrentThread;

                linkedCompleted = sequence;
            }

            // link runs outside the lock so a slow link does not hold up unlink or linkAgain on
            // other threads.
            try
            {
                if (link != null)
                {
                    link.Invoke();
                }
            }
            finally
            {
                // Cleared even when link throws, so later work on the same pool thread is not
                // taken for an attempt.
                lock (linkedLock)
                {
                    linkedThread = null;
                }
            }
        }

        /// <summary>
        ///     Called when the linked attempt of <see cref="linkAgain" /> has succeeded.
        /// </summary>
        protected void linkDone()
        {
            if (onConsole != null)
            {
                onConsole("linkAgain: Linked");
            }

            unlink(false);
        }

        /// <summary>
        ///     Cancels any linked attempt.
        /// </summary>
        /// <param name="stopped"></param>
        private void unlink(bool stopped)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("CPLLCSDKExtension.unlink: stopped={0}", stopped));
            }

            SOLNOTECPolling linkedPolling;

            lock (linkedLock)
            {
                if (stopped)
                {
                    linkedStopped = true;
                }

                // Advancing the sequence invalidates every attempt already scheduled.
                ++linkSequence;

                // When unlink runs inside the attempt, as linkDone called from link does,
                // linkedCompleted follows so a linkAgain made afterwards on this thread is not
                // treated as cancelled.
                if (linkedThread == Thread.CurrentThread)
                {
                    linkedCompleted = linkSequence;
                }

                // Taken out under the lock and disposed after it is released, so disposal never
                // runs while holding the lock linkAttempt waits on.
                linkedPolling = this.linkedPolling;

                this.linkedPolling = null;
            }

            linkedPolling?.Dispose();
        }

        #endregion

        #region debugging

        /// <summary>
        ///     Starts the debugger.
        /// </summary>
        protected void establishDebugging()
        {
            if (onConsole != null)
            {
                onConsole("start: debugging");
            }

            debugger.onException = onException;

            debugger.onConsole = isTesting ? toConsole : null;

            debugger.onChanged = debuggingChange;

            debugger.alsoOn = externalDebuggingOn;

            debugger.Start();
        }

        /// <summary>
        ///     Applies a change of the debugger state.
        /// </summary>
        /// <param name="on"></param>
        private void debuggingChange(bool on)
        {
            // The argument is replaced by the switch's current state, which is the value acted on.
            on = debugger.IsOn;

            isTesting = on;

            Settings.isTesting = on;

            debugger.onConsole = on ? toConsole : null;

            if (onConsole != null)
            {
                onConsole($"debuggingChanged: {on}, network {(network != null)}");
            }

            if (network != null)
            {
                network.onConsole = on ? toConsole : null;
            }

            // The subclass hook runs last, after isTesting and Settings hold the new state.
            debuggingChanged(on);
        }

        /// <summary>
        ///     This exists so subclasses can handle client debugging changes.
        /// </summary>
        /// <param name="on"></param>
        public virtual void debuggingChanged(bool on)
        {
        }

        #endregion

        #region license

        /// <summary>
        ///     Fabrication of a license key or creation of a-license-key-as-a-driver lifecycle change handler.
        /// </summary>
        protected void establishLicense()
        {
            // GetExecutingAssembly names the assembly this method is compiled into, not that of a
            // subclass; only the name SOLNOTEC.SDK.Host makes this the License Manager.
            var n = Assembly.GetExecutingAssembly().GetName().Name;

            isLicenseManager = n == "SOLNOTEC.SDK.Host";

            if (onConsole != null)
            {
                onConsole(String.Format("establishLicense: Assembly {0}, isLicenseManager {1}", n, isLicenseManager));
            }

            if (isLicenseManager)
            {
                // No LicenseKey is created on this path, so license stays null for the License
                // Manager.
                isLicensed = true;
            }
            else
            {
                license = new LicenseKey(Assembly.GetExecutingAssembly(), 7200);
                // ID and bundle are set before isLicensed is read; onLicensed is wired afterwards,
                // so only later changes arrive through licenseStateChanged.
                license.setID(Settings.licenseKey);
                license.setBundle(Settings.licenseBundle);
                isLicensed = license.isLicensed;
                license.onLicensed = licenseStateChanged;
            }
        }

        /// <summary>
        ///     Reports an expired license when the driver ends unlicensed.
        /// </summary>
        /// <param name="reset"></param>
		public override void onEnd(bool reset)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("onEnd: reset={0}, isLicensed={1}", reset, isLicensed));
            }

            // The base runs first, and an unlicensed driver reports expiry on every end, not only
            // the first.
            base.onEnd(reset);

			if (!isLicensed)
            {
                onLicenseExpired();
            }
        }

        /// <summary>
        ///     Handles changed values from the configuration page.
        /// </summary>
        /// <param name="action">
        ///     Apply action such as Initialize or Edit.
        /// </param>
        /// <param name="stepId">
        ///     Configuration page id where values have changed.
        /// </param>
        /// <param name="values">
        ///     Configuration items that have changed.
        /// </param>
        /// <returns>
        ///     ConfigurationItemError collection describing any errors that may have occurred.
        /// </returns>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			if (onConsole != null)
            {
                onConsole(String.Format("applyConfiguration: action={0}, stepId={1}", action, stepId));
            }

			// Taken before the flag below is cleared, so only the first Initialize, with no
			// earlier non-Validate apply, counts as validating.
			applyConfigurationIsValidating = applyActionIsValidating && action == DataDrivenConfigurationController.ApplyConfigurationAction.Initialize;

			// Any apply other than Validate outside the status step clears the flag for good.
			if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Validate && stepId != "status")
			{
				applyActionIsValidating = false;
			}

			if (stepId == "status")
            {
                return null;
            }

			base.ApplyConfigurationItems(action, stepId, values);

			// Applied only when the base reported no errors; the License Manager is excluded
			// because it holds no license object.
			if (eDict.Count == 0 && !isLicenseManager)
            {
                var exists = Attributes.ContainsKey("licenseKey");

                // _licenseKey is refreshed only when the attribute exists and changed; otherwise
                // the previous value is passed on.
                var changed = exists && Attributes["licenseKey"].Changed;

                if (changed)
                {
                    _licenseKey = network.getString("licenseKey");
                }

                license.applyKey(exists, changed, _licenseKey);
            }

			if (onConsole != null)
			{
				onConsole("applyConfiguration: returning");
			}

			return handleApplyConfigurationItemsReturn();
		}

        /// <summary>
        ///     Configures the configuration page.
        /// </summary>
        protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            if (onConsole != null)
            {
                onConsole("establishConfiguration");
            }

            CPLLCIO.fillIn(network.Args.Definition.Items);

            ConfigurationController = new DelegateDataDrivenConfigurationController(network.Args, func, null, null);

            network.ConfigurationController = ConfigurationController;
        }

        #endregion

        /// <summary>
        ///     Whether native pools are used for the driver.
        /// </summary>
        /// <param name="args"></param>
        /// <returns>
        ///     Always false.
        /// </returns>
        public static bool nativePools(DriverControllerCreationArgs args)
        {
            return false;
        }

        /// <summary>
        ///     Removes the initial verification status while linking on the first initialization, then returns the base result.
        /// </summary>
        /// <returns>
        ///     ConfigurationItemError collection of the base
        /// </returns>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            if (onConsole != null)
            {
                onConsole(String.Format("handleApplyConfigurationItemsReturn: username changed {0}", applyConfigurationIsValidating));
            }

            // The verifying status is taken out only on the first Initialize and only while a link
            // poller is still held.
            if (applyConfigurationIsValidating)
            {
                var stop = false;

                lock (linkedLock)
				{
                    stop = this.linkedPolling != null;
				}

                if (stop)
                {
                    // Keys are collected first and removed after the loop, so eDict is not changed
                    // while enumerated.
                    var removeIDs = new List<string>();

                    foreach (var kv in eDict)
                    {
                        // Matched on the exact text, so any change to that status wording stops
                        // the removal.
                        if (kv.Value == "Verifying with MELVOMEX's Licensing Servers...")
                        {
                            removeIDs.Add(kv.Key);
                        }
                    }

                    foreach (var key in removeIDs)
                    {
                        eDict.Remove(key);
                    }

                    if (removeIDs.Count > 0)
                    {
                        if (onConsole != null)
                        {
                            onConsole("handleApplyConfigurationItemsReturn: Removed initial upgrade status");
                        }
                    }
                }
            }

            return base.handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// </summary>
        protected void invalidIPAddress()
        {
            if (onConsole != null)
            {
                onConsole("invalidIPAddress()");
            }

            CPLLCIO.invalidIPAddress(eDict, network);
        }

        /// <summary>
        /// </summary>
        protected void invalidUsernamePassword()
        {
            if (onConsole != null)
            {
                onConsole("invalidUsernamePassword()");
            }

            CPLLCIO.invalidUsernamePassword(eDict, network);
        }

        /// <summary>
        /// </summary>
        protected void invalidToken()
        {
            if (onConsole != null)
            {
                onConsole("invalidToken");
            }

            CPLLCIO.invalidToken(eDict, network);
        }

        /// <summary>
        /// </summary>
        protected void invalidURL()
        {
            if (onConsole != null)
            {
                onConsole("invalidURL()");
            }

            CPLLCIO.invalidURL(eDict, network);
        }

        /// <summary>
        /// </summary>
        /// <param name="message"></param>
        private void debugLogger(string message)
        {
            debugger.Log(message);
        }

        /// <summary>
        /// </summary>
        /// <returns></returns>
        private bool externalDebuggingOn()
        {
            return Resources?.InitLogger?.DebugEnabled ?? false;
        }

        /// <summary>
        ///     Records that the server considers the device to be (un)licensed.
        /// </summary>
        private void licenseStateChanged()
        {
            if (onConsole != null)
            {
                onConsole(String.Format("licenseChanged: on {0}, current {1}", license.isLicensed, isLicensed));
            }

			// Repeated reports of the same state are ignored, so onIsLicensed and onLicenseExpired
			// fire only on a real change.
			if (isLicensed == license.isLicensed)
            {
                return;
            }

            isLicensed = license.isLicensed;

            if (isLicensed)
            {
                onIsLicensed();
            }
			else
			{
				onLicenseExpired();
			}

			licenseStateChanged(isLicensed);
        }

	}
}
