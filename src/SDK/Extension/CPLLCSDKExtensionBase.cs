using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The base of an extension driver: its page, the values applied to it, the errors shown on it,
    /// and the hooks an apply ends with.
    /// </summary>
    public class CPLLCSDKExtensionBase : ExtensionDriver, ICPLLCOwner
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        public Action<string> onConsole;
        /// <summary>
        /// Item id to the error text shown beside it.
        /// </summary>
        public readonly Dictionary<string, string> eDict = new Dictionary<string, string>();
        /// <summary>
        /// Item id to its current value.
        /// </summary>
        public readonly Dictionary<string, CPLLCSDKAttribute> Attributes = new Dictionary<string, CPLLCSDKAttribute>();
        public bool isTesting;
        public bool isLicensed;
        protected string _module;
        protected string _licenseKey;
        private bool initialized;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string kind)
        {
            Resources = resources;
            network = new network(this, args);
        }

        ///////////////////////////////////////////////////////////////////////
        // Properties                                                        //
        ///////////////////////////////////////////////////////////////////////

        public DriverImplementationResources Resources { get; }

        public network network { get; }

        /// <summary>
        /// The entity that lists publish to.
        /// </summary>
        public ExtensionDriver Entity { get; set; }

        public CPLLCSDKExtensionBase Base { get; set; }

        public SOLNOTECBaseDevice Device { get; set; }

        public CPLLCSDKDeviceSettings Settings { get; set; }

        public bool isPropertiesUIRemoved { get; private set; }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Reports an exception to the error log.
        /// </summary>
        public void onException(string where, Exception e)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(onException)}({where}, {e.Message})");

            onErrorLog($"{_module} {where}: {e.Message}");
        }

        /// <summary>
        /// Writes to the control system's error log.
        /// </summary>
        public void onErrorLog(string text)
        {
            ErrorLog.Error(text);
        }

        /// <summary>
        /// Writes to the control system's console.
        /// </summary>
        public void toConsole(string text)
        {
            CrestronConsole.PrintLine(text);
        }

        /// <summary>
        /// Lists of this owner then publish no UI properties.
        /// </summary>
        public void removePropertiesUI()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(removePropertiesUI)}()");

            isPropertiesUIRemoved = true;
        }

        /// <summary>
        /// Puts the page's items from Settings on the definition, each with an attribute holding its
        /// default, and hands their applies to func.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(establishAttributes)}()");

            var items = new List<ConfigurationItem>();

            if (Settings.isTcp)
            {
                items.Add(new ConfigurationItem { Id = "deviceIPAddress", DefaultValue = Settings.defHost ?? String.Empty });
                items.Add(new ConfigurationItem { Id = "devicePort", DefaultValue = Settings.defPort });
            }

            if (Settings.hasLogin)
            {
                items.Add(new ConfigurationItem { Id = "username", DefaultValue = String.Empty });
                items.Add(new ConfigurationItem { Id = "password", DefaultValue = String.Empty });
            }

            if (!String.IsNullOrEmpty(Settings.licenseKey))
            {
                items.Add(new ConfigurationItem { Id = "licenseKey", DefaultValue = String.Empty });
            }

            foreach (var item in items)
            {
                Attributes[item.Id] = new CPLLCSDKAttribute { Value = item.DefaultValue };
            }

            network.Args.Definition.Items.AddRange(items);

            CPLLCIO.fillIn(network.Args.Definition.Items);

            ConfigurationController = new DelegateDataDrivenConfigurationController(network.Args, func, null, null);

            network.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Clears the errors and every Changed; unless validating, keeps each value and marks those
        /// that differ from before as Changed.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(ApplyConfigurationItems)}({action}, {stepId})");

            eDict.Clear();

            foreach (var a in Attributes.Values)
            {
                a.Changed = false;
            }

            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Validate)
            {
                foreach (var kv in values)
                {
                    if (!Attributes.TryGetValue(kv.Key, out var a))
                    {
                        Attributes[kv.Key] = a = new CPLLCSDKAttribute();
                    }

                    a.Changed = a.Value?.ToString() != kv.Value?.ToString();
                    a.Value = kv.Value;
                }
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The errors of eDict, null when there are none.
        /// </summary>
        public virtual ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            if (eDict.Count == 0)
            {
                return null;
            }

            var r = new ConfigurationItemErrors();

            foreach (var kv in eDict)
            {
                r[kv.Key] = kv.Value;
            }

            return r;
        }

        /// <summary>
        /// The end of an apply: onInitialize the first time or on reset, else onUpdate.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(onEnd)}({reset})");

            if (reset || !initialized)
            {
                initialized = true;
                onInitialize();
            }
            else
            {
                onUpdate();
            }
        }

        /// <summary>
        /// The end of an apply without reset.
        /// </summary>
        public void onEnd()
        {
            onEnd(false);
        }

        /// <summary>
        /// Publishes everything, at the end of the first apply.
        /// </summary>
        public virtual void onInitialize()
        {
        }

        /// <summary>
        /// Publishes what changed, at the end of later applies.
        /// </summary>
        public virtual void onUpdate()
        {
        }

        /// <summary>
        /// This exists so subclasses can handle licence changes.
        /// </summary>
        protected virtual void licenseStateChanged(bool on)
        {
        }

        /// <summary>
        /// Takes the licence error off the page.
        /// </summary>
        protected void onIsLicensed()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(onIsLicensed)}()");

            eDict.Remove("licenseKey");
        }

        /// <summary>
        /// Puts the licence error on the page and in the error log.
        /// </summary>
        protected void onLicenseExpired()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(onLicenseExpired)}()");

            eDict["licenseKey"] = "Not licensed: the licence key is invalid or has expired";

            onErrorLog($"{_module}: {eDict["licenseKey"]}");
        }

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.{nameof(Dispose)}()");

            base.Dispose();
        }
    }
}
