using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// What the driver's files tell of it.
    /// </summary>
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// Return the version of assembly, or empty if it cannot be read.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            try
            {
                return assembly?.GetName().Version?.ToString() ?? String.Empty;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
