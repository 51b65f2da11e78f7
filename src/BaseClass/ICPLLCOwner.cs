using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What a button list needs from the driver that owns it.
    /// </summary>
    public interface ICPLLCOwner
    {
        /// <summary>
        /// The owner's configuration page.
        /// </summary>
        CPLLCSDKDeviceSettings Settings { get; }

        /// <summary>
        /// The entity that lists publish to.
        /// </summary>
        ExtensionDriver Entity { get; }

        /// <summary>
        /// Lists of this owner publish no UI properties.
        /// </summary>
        bool isPropertiesUIRemoved { get; }

        /// <summary>
        /// Puts the page's items on the definition and hands their applies to func.
        /// </summary>
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
    }
}
