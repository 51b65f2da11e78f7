using System;

namespace SOLNOTEC
{
    /// <summary>
    /// What this module is called.
    /// </summary>
    public static class SOLNOTECInfo
    {
        /// <summary>
        /// The module's name, which is its assembly's name.
        /// </summary>
        public static readonly string driverModuleName = typeof(SOLNOTECInfo).Assembly.GetName().Name;
    }

    public static class Constants
    {
        /// <summary>
        /// Appended to the texts and values of list items.
        /// </summary>
        public static readonly string SDK_AP = String.Empty;
    }
}
