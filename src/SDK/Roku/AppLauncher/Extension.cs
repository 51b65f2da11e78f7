/*
 * Connects a Roku device to a button list of up to 50 apps that can be launched. The constructor
 * builds a SOLNOTECRoku client and the button list. When a configuration is applied, the list's
 * attributes, actions and events are rebuilt, and startLinking queues roku.Link only when the host
 * and port have changed. Roku updates flow through deviceUpdated, refreshList and updateList,
 * which copy the first 50 apps into the list under actionsLock and raise a definition change.
 * Button presses reach appLaunch, which picks an app by index from the roAppsActionList snapshot
 * and queues roku.launch. Dispose sets unlinkedAlready first, so late callbacks stop there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.Generic.Events;
using Crestron.DeviceDrivers.Generic.Triggers;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Roku.AppLauncher
{
    /// <summary>
    ///     Device driver class created and instantiated by Device Driver SDK 
    /// </summary>
    public class Extension : CPLLCSDKExtension
    {
        /// <summary>
        /// </summary>
        /// <param name="args"></param>
        /// <param name="resources"></param>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
              : base(args, resources, configurationDevice(), configurationPage(), SOLNOTECInfo.driverModuleName)
        {
            try
            {
                if (onConsole != null)
                {
                    onConsole(String.Format("Extension.new for {0} isTesting {1}", SOLNOTECInfo.driverModuleName, isTesting));
                }

                // Starting with an empty list means a press before the first updateList fails the
                // range check in appLaunch and is ignored.
                roAppsActionList = new List<SOLNOTECRokuApp>();

                // Errors from the client go through logError, which logs a message only when it
                // differs from the last one; updates go through deviceUpdated, which refreshes the
                // app list.
                roku = new SOLNOTECRoku();
                roku.onException = onException;
                roku.onInvalidIP = invalidIPAddress;
                roku.onError = logError;
                roku.onUpdate = deviceUpdated;
                // The base constructor already ran its debugging setup while roku was still null,
                // so this call applies the current isTesting to the new client's console.
                debuggingChanged(isTesting);

                // Device is the SOLNOTECListButtonsDevice made by configurationDevice, so the cast
                // holds.
                applications = new CPLLCSDKDeviceButtonList(this, (SOLNOTECListButtonsDevice) Device, "App Launcher", MAXIMUM_BUTTONS);
                applications.onConsole = toConsole;
                applications.onException = onException;

                applications.fromDevice = true;
                applications.hasKeys = true;
                // The int handed to appLaunch is used as an index into roAppsActionList, which
                // lines up with the items set by updateList.
                applications.onButtonPressed = appLaunch;

                applications.establishAttributes(ApplyConfigurationItems);
                applications.establishProperties();
                applications.Link();
            }
            catch (Exception e)
            {
                onException("extension.new", e);
            }
        }

        /// <summary>
        ///     Release device on exit
        /// </summary>
        public override void Dispose()
        {
            if (onConsole != null)
            {
                onConsole("Dispose()");
            }

            // Set before roku and applications are disposed, so refreshList, startLinking and the
            // tail of updateList return early instead of using disposed objects.
            unlinkedAlready = true;
            roku?.Dispose();
            applications?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// </summary>
        public override void debuggingChanged(bool on)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("{0} debugging changed {1}", SOLNOTECInfo.driverModuleName, on));
            }

            roku?.setConsole(on ? toConsole : null);
        }

        #region configuration

        /// <summary>
        ///     Roku device configuration
        /// </summary>
        /// <returns>
        ///     SOLNOTECListButtonsDevice
        /// </returns>
        private static SOLNOTECListButtonsDevice configurationDevice()
        {
            return new SOLNOTECListButtonsDevice()
            {
                Name = "Roku",
                URL = "https://developer.roku.com/en-in/docs/developer-program/dev-tools/external-control-api.md#device-commands"
            };
        }

        /// <summary>
        ///     Roku configuration
        /// </summary>
        /// <returns>
        ///     CPLLCSDKDeviceSettings
        /// </returns>
        private static CPLLCSDKDeviceSettings configurationPage()
        {
            // The base constructor hands licenseKey to the license as its ID, and the default port
            // comes from SOLNOTECRoku.cPort.
            return new CPLLCSDKDeviceSettings()
            {
                isExtension = true,
                licenseKey = "MELVOMEX_CONTROL_ROKU_ROOM",
                isDevice = false,
                useSaveState = false,
                isTcp = true,
                defHost = string.Empty,
                defPort = SOLNOTECRoku.cPort, // static port
                hasLogin = false,
                coverType = "TILE_ONLY_COVER",
                uiTitle = "MELVOMEX Control",
                iconClose = "CloseRed",
                promptScreen = true,
                promptClick = false,
                promptFields = false,
                promptPin = true,
                promptAuto = false,
                promptFeedback = false,
                promptTileOnly = false,
                promptPolling = false,
                promptIcons = true,
                defClick = false,
                defFeedback = false,
                defHome = false,
                defRoom = true,
                defTileOnly = false,
            };
        }

        #endregion

        #region Apply Configuration

        /// <summary>
        /// </summary>
        private void startLinking()
        {
            if (onConsole != null)
            {
                onConsole("Starting session, uninitializing and re-linking button lists");
            }

            var deviceIP = string.Empty;

            try
            {
                // A missing or whitespace-only IP becomes an empty string, which the check below
                // rejects.
                deviceIP = network.getString("deviceIPAddress")?.Trim() ?? string.Empty;
                var devicePort = (int) network.getLong("devicePort");

                var hostPort = string.Format("{0}:{1}", deviceIP, devicePort);

                // Returning here leaves deviceHostPort unchanged, so a later valid IP still counts
                // as new and gets linked.
                if (deviceIP == string.Empty || unlinkedAlready)
                {
                    return;
                }

                // Checking and storing under one lock means two applies with the same IP and port
                // queue only one Link; the second returns at the equality test.
                lock (hostPortLock)
                {
                    if (hostPort == deviceHostPort)
                    {
                        return;
                    }

                    // Recorded before Link runs, whatever its outcome, so applying the same IP and
                    // port again does not link a second time.
                    deviceHostPort = hostPort;
                }

                // Link runs on the thread pool, so the configuration apply returns without waiting
                // on the network.
                ThreadPool.QueueUserWorkItem(delegate { roku.Link(deviceIP, devicePort); });
            }
            catch (Exception e)
            {
                onException("start", e);
            }
        }

        /// <summary>
        ///     Refreshes the app list unless the driver is unlinked.
        /// </summary>
        private void refreshList()
        {
            if (onConsole != null)
            {
                onConsole("refreshList()");
            }

            try
            {
                if (unlinkedAlready)
                {
                    return;
                }

                // With force false, the list is rebuilt only when the Roku's Changes counter
                // differs from the one last taken.
                updateList(false);
            }
            catch (Exception e)
            {
                onException("refreshList", e);
            }
        }

        /// <summary>
        /// This field is swapped for a new list and never changed in place, so appLaunch can read
        /// it without taking actionsLock.
        /// </summary>
        private List<SOLNOTECRokuApp> roAppsActionList;

        private CPLLCSDKDeviceButtonList applications;

        private volatile bool unlinkedAlready;

        private readonly object hostPortLock = new object();

        private string deviceHostPort;

        private volatile string lastErrorMessage;

        /// <summary>
        /// Kept apart from lastErrorMessage so the very first message is always logged, whatever
        /// its value.
        /// </summary>
        private volatile bool lastErrorCalled;

        /// <summary>
        /// -1 means no app list has been taken yet, so the first updateList rebuilds unless Changes
        /// also reads -1.
        /// </summary>
        private int roAppsChanges = -1;

        private readonly object actionsLock = new object();

        /// <summary>
        ///     Called when information fetched from Roku is changed
        /// </summary>
        /// <param name="force"></param>
        private void updateList(bool force)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("{0} updateList({1})", SOLNOTECInfo.driverModuleName, force));
            }


            // Apps is null until the client has data, and then nothing changes, not even
            // availability.
            var rokuApps = roku?.Apps;

            if (rokuApps == null)
            {
                return;
            }

            // Availability is copied on every call, even when the app list has not changed.
            Device.isAvailable = rokuApps.isAvailable;

            var hasUpdated = false;

            lock (actionsLock)
            {
                if (force || rokuApps.Changes != roAppsChanges)
                {
                    // Apps past the first 50 are dropped, in the order the Roku reports them; for
                    // example, 63 apps become 50 buttons.
                    var takenApps = rokuApps.Apps.Take(MAXIMUM_BUTTONS).ToList();

                    // Each button's text pairs the app name with its id, and its value is the id;
                    // both get the Constants.SDK_AP suffix.
                    applications.setItems(takenApps.Select(textSelector),
                                          takenApps.Select(valueSelector));

                    roAppsActionList = takenApps;

                    roAppsChanges = rokuApps.Changes;

                    hasUpdated = true;

                    // Attributes, actions and events are rebuilt inside the lock, so they cannot
                    // interleave with the same rebuild in ApplyConfigurationItems.
                    applications.RetrieveAttributes();

                    applications.establishActions();

                    applications.establishEvents();
                }
            }

            // After Dispose has started, neither the definition change nor the UI update is
            // raised.
            if (unlinkedAlready)
            {
                return;
            }

            if (hasUpdated)
            {
                // The definition changes only when the list was rebuilt, but onUpdate refreshes
                // the UI every time.
                RaiseDefinitionChangedEvent();
            }

            onUpdate();
        }

        /// <summary>
        ///     Called when error message changes
        /// </summary>
        /// <param name="errorMessage"></param>
        private void errorMessageChanged(string errorMessage)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("{0} errorMessageChanged({1}, {2})", SOLNOTECInfo.driverModuleName, lastErrorCalled, errorMessage));
            }

            // Only a change of message is logged; for example, "A", "A", "B", "A" logs A, B, A.
            if (lastErrorCalled)
            {
                if (errorMessage == lastErrorMessage)
                {
                    return;
                }

                lastErrorMessage = errorMessage;
            }
            else
            {
                lastErrorCalled = true;
                lastErrorMessage = errorMessage;
            }

            onErrorLog(SOLNOTECInfo.driverModuleName + ": " + errorMessage);
        }

        #endregion

        /// <summary>
        ///     called when an app is selected for launch
        /// </summary>
        /// <param name="value"></param>
        private void appLaunch(int value)
        {
            if (onConsole != null)
            {
                onConsole(String.Format("{0} appLaunch({1})", SOLNOTECInfo.driverModuleName, value));
            }

            // A local copy of the reference keeps the range check and the indexing on the same
            // list, even if updateList swaps the field in between.
            List<SOLNOTECRokuApp> takenApps = roAppsActionList;

            // An index outside the current list, such as 5 when there are 3 apps, is ignored.
            if (value < 0 || value >= takenApps.Count)
            {
                return;
            }

            var thisApp = takenApps[value];

            // The launch runs on the thread pool, so the button press handler does not wait on the
            // device.
            ThreadPool.QueueUserWorkItem(delegate { roku.launch(thisApp); });
        }

        #region Apply Configuration

        /// <summary>
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                if (onConsole != null)
                {
                    onConsole(String.Format("{0} ApplyConfigurationItems() {1} {2}", SOLNOTECInfo.driverModuleName, action, stepId));
                }

                // Status page changes return before base processing, so they never rebuild the
                // list or start linking.
                if (stepId == "status")
                {
                    return null;
                }

                #region implementation

                // The base result is discarded: its errors stay in eDict, and the result is built
                // again by handleApplyConfigurationItemsReturn at the end.
                base.ApplyConfigurationItems(action, stepId, values);

                // The list is rebuilt and linking started only when no configuration errors were
                // recorded.
                if (eDict.Count == 0)
                {
                    lock (actionsLock)
                    {
                        applications.RetrieveAttributes();

                        applications.establishActions();

                        applications.establishEvents();

                        applications.handleInitialization();
                    }

                    RaiseDefinitionChangedEvent();

                    // Linking starts on the first initialization or when the deviceSettings step
                    // is edited; edits of other steps leave the connection alone.
                    if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Initialize ||
                                   (action == DataDrivenConfigurationController.ApplyConfigurationAction.Edit && stepId == "deviceSettings"))
                    {
                        startLinking();
                    }

                    onEnd();

                    onConsole?.Invoke($"{SOLNOTECInfo.driverModuleName}.ApplyConfigurationItems: returned");
                }

                #endregion
            }
            catch (Exception e)
            {
                // The exception is reported, and the current errors are still returned below.
                onException("ApplyConfigurationItems", e);
            }

            // The base method drops the initial verifying status while a linked attempt is pending
            // on the first initialization.
            return handleApplyConfigurationItemsReturn();
        }

        #endregion

        /// <summary>
        ///     Maximum number of buttons, which a list is required to contain at minimum.
        /// </summary>
        private const int MAXIMUM_BUTTONS = 50;

        /// <summary>
        /// </summary>
        /// <param name="item"></param>
        private static string[] textSelector(SOLNOTECRokuApp item)
        {
            return new[] { item.Name + Constants.SDK_AP, item.Id + Constants.SDK_AP };
        }

        /// <summary>
        /// </summary>
        /// <param name="item"></param>
        private static string valueSelector(SOLNOTECRokuApp item)
        {
            return item.Id + Constants.SDK_AP;
        }

        /// <summary>
        ///     SOLNOTEC.Devices.SOLNOTECRoku
        /// </summary>
        private SOLNOTECRoku roku;

        /// <summary>
        /// </summary>
        public override void onInitialize()
        {
            if (onConsole != null)
            {
                onConsole("onInitialize()");
            }

            applications.updateUIInitialize();
        }

        /// <summary>
        /// </summary>
        public override void onUpdate()
        {
            if (onConsole != null)
            {
                onConsole("onUpdate()");
            }

            applications.updateUI();
        }

        /// <summary>
        ///     Generalized error handle
        /// </summary>
        private void invalidIPAddress()
        {
            // Invalid addresses go through the same logging path, so the same bad IP reported
            // again is logged only once.
            logError("Invalid IP: " + network.getString("deviceIPAddress"));
        }

        /// <summary>
        /// </summary>
        /// <param name="message"></param>
        private void logError(string message)
        {
            errorMessageChanged(message);
        }

        /// <summary>
        ///     Called when the Roku device reports an update.
        /// </summary>
        /// <param name="device"></param>
        private void deviceUpdated(SOLNOTECBaseDevice device)
        {
            // Every device update goes through refreshList, which does nothing once the driver has
            // been disposed.
            refreshList();
        }
    }
}
