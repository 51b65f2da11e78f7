using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Helpers for configuration pages and their errors.
    /// </summary>
    public static class CPLLCIO
    {
        /// <summary>
        /// True when a debugger is attached.
        /// </summary>
        public static bool isTesting()
        {
            return Debugger.IsAttached;
        }

        /// <summary>
        /// Labels each item that has none from its id, e.g. deviceIPAddress gives "Device IP Address".
        /// </summary>
        public static void fillIn(IEnumerable<ConfigurationItem> items)
        {
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Label))
                {
                    var t = Regex.Replace(item.Id, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

                    item.Label = t.Substring(0, 1).ToUpperInvariant() + t.Substring(1);
                }
            }
        }

        /// <summary>
        /// The address does not name a reachable host.
        /// </summary>
        public static void invalidIPAddress(Dictionary<string, string> eDict, network network)
        {
            eDict["deviceIPAddress"] = "Invalid IP: " + network.getString("deviceIPAddress");
        }

        /// <summary>
        /// The device refused the login.
        /// </summary>
        public static void invalidUsernamePassword(Dictionary<string, string> eDict, network network)
        {
            eDict["username"] = "Invalid username or password: " + network.getString("username");
        }

        /// <summary>
        /// The device refused the token, which is entered as the password.
        /// </summary>
        public static void invalidToken(Dictionary<string, string> eDict, network network)
        {
            eDict["password"] = "Invalid token";
        }

        /// <summary>
        /// The address makes no valid URL.
        /// </summary>
        public static void invalidURL(Dictionary<string, string> eDict, network network)
        {
            eDict["deviceIPAddress"] = "Invalid URL: " + network.getString("deviceIPAddress");
        }
    }
}
