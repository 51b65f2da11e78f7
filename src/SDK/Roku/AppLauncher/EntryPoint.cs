using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

[assembly: DriverEntryPoint(typeof(SOLNOTEC.SDK.Roku.AppLauncher.EntryPoint))]

namespace SOLNOTEC.SDK.Roku.AppLauncher
{
    /// <summary>
    ///     The class Crestron Home calls to make the driver.
    /// </summary>
    public class EntryPoint : DriverControllerFactory
    {
        /// <summary>
        ///     Makes the driver with resources from the args.
        /// </summary>
        public override ExtensionDriver CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            return new Extension(args, DriverImplementationResources.FromCreationArgs(args));
        }
    }
}
