using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The host's side of a driver: its creation args, its configuration controller and the current
    /// values of its page.
    /// </summary>
#pragma warning disable CS8981 // the callers name the class network
    public class network
#pragma warning restore CS8981
    {
        private readonly CPLLCSDKExtensionBase owner;

        public Action<string> onConsole;

        public network(CPLLCSDKExtensionBase owner, DriverControllerCreationArgs args)
        {
            this.owner = owner;
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; }

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>
        /// The item's current value, null when it has none.
        /// </summary>
        public string getString(string id)
        {
            onConsole?.Invoke($"{nameof(network)}.{nameof(getString)}({id})");

            return owner.Attributes.TryGetValue(id, out var a) ? a.Value?.ToString() : null;
        }

        /// <summary>
        /// The item's current value as a number, 0 when it has none.
        /// </summary>
        public long getLong(string id)
        {
            onConsole?.Invoke($"{nameof(network)}.{nameof(getLong)}({id})");

            return owner.Attributes.TryGetValue(id, out var a) ? a.Value?.Number ?? 0 : 0;
        }
    }
}
