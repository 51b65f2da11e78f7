using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.Generic.Events;
using Crestron.DeviceDrivers.Generic.Triggers;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The device side of a list: the items a device shows as buttons, with an action and an event
    /// per item. A press of button i raises its event, tells the device, then onButtonPressed.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        protected const string ITEM_LIST = "{0}: list {1} of {2} buttons";
        protected const string DEVICE = "Device ";
        protected const string SET_MODE = ": setMode ";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// The items come from the device.
        /// </summary>
        public bool fromDevice;
        /// <summary>
        /// Actions and events are keyed by the item's value, else by its index.
        /// </summary>
        public bool hasKeys;
        public Action<int> onButtonPressed;
        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        private readonly string item;
        private readonly int number;
        private List<string[]> texts = new List<string[]>();
        private List<string> values = new List<string>();
        private List<string> actionIds = new List<string>();
        private List<string> eventIds = new List<string>();

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            this.item = item;
            this.number = number;
        }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        protected SOLNOTECListButtonsDevice getDevice() => device;

        protected ICPLLCOwner getOwner() => owner;

        protected CPLLCSDKDeviceSettings getSettings() => owner.Settings;

        /// <summary>
        /// Hands func to the owner, which applies the page through it.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(establishAttributes)}()");

            owner.establishAttributes(func);
        }

        /// <summary>
        /// Makes the tile's list and publishes it, all buttons hidden.
        /// </summary>
        public void establishProperties()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(establishProperties)}()");

            _list = newList(item, number);
            updateUIInitialize();
        }

        /// <summary>
        /// The tile's list.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(ITEM_LIST, getDevice().Name, item, number));

            return new CPLLCSDKExtensionUIButtonList(getOwner(), getSettings().coverType, 0, item, number);
        }

        /// <summary>
        /// Joins the tile's presses to this list.
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(Link)}()");

            _list.onPress = press;
        }

        /// <summary>
        /// Keeps the items: the texts of each (the first is shown) and its value.
        /// </summary>
        public void setItems(IEnumerable<string[]> texts, IEnumerable<string> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(setItems)}(...)");

            this.values = values.ToList();
            this.texts = texts.ToList();
        }

        /// <summary>
        /// Brings the kept items into the tile's list.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(RetrieveAttributes)}({texts.Count})");

            _list.setItems(texts.Select(t => t[0]).ToList(), values);
        }

        /// <summary>
        /// One action per item; running it presses the item.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(establishActions)}()");

            actionIds = establish(owner.Entity.Actions, actionIds, (id, i) => new DriverAction { Id = id, Label = texts[i][0], Handler = () => _list.press(i) });
        }

        /// <summary>
        /// One event per item, raised by its press.
        /// </summary>
        public void establishEvents()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(establishEvents)}()");

            eventIds = establish(owner.Entity.Events, eventIds, (id, i) => new DriverEvent { Id = id, Label = texts[i][0] });
        }

        /// <summary>
        /// Takes back the old ids and publishes one per item; returns the new ids.
        /// </summary>
        private List<string> establish<T>(ConcurrentDictionary<string, T> published, List<string> old, Func<string, int, T> make)
        {
            takeBack(published, old);

            var ids = new List<string>();

            for (var i = 0; i < texts.Count; i++)
            {
                ids.Add(keyOf(i));
                published[ids[i]] = make(ids[i], i);
            }

            return ids;
        }

        /// <summary>
        /// Takes back the published ids.
        /// </summary>
        private static void takeBack<T>(ConcurrentDictionary<string, T> published, List<string> ids)
        {
            foreach (var id in ids)
            {
                published.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Id of item i's action and event.
        /// </summary>
        private string keyOf(int i)
        {
            return $"{item}.{(hasKeys ? values[i] : i.ToString())}";
        }

        /// <summary>
        /// Button index was pressed.
        /// </summary>
        private void press(int index)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(press)}({index})");

            var t = texts;

            if (index < 0 || index >= t.Count)
            {
                return;
            }

            try
            {
                owner.Entity.RaiseEvent(keyOf(index));
                device.setPress(index, t[index]);
                onButtonPressed?.Invoke(index);
            }
            catch (Exception e)
            {
                onException?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(press)}", e);
            }
        }

        /// <summary>
        /// The list's part of an apply: publishes it in full.
        /// </summary>
        public void handleInitialization()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(handleInitialization)}()");

            updateUIInitialize();
        }

        /// <summary>
        /// Publishes the list-level properties and every button.
        /// </summary>
        public void updateUIInitialize()
        {
            _list.updateUIInitialize(device.isAvailable);
        }

        /// <summary>
        /// Publishes every button and whether the device is available.
        /// </summary>
        public void updateUI()
        {
            _list.updateUI(device.isAvailable);
        }

        /// <summary>
        /// Takes back all this list published.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceButtonList)}.{nameof(Dispose)}()");

            takeBack(owner.Entity.Actions, actionIds);
            takeBack(owner.Entity.Events, eventIds);
            _list?.Dispose();
        }
    }
}
