using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The current value of a page item, and whether the last apply changed it.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public DriverEntityValue? Value;

        public bool Changed;
    }
}
