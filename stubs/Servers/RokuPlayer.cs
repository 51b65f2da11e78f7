// Stand-in for a Roku player: its External Control Protocol on 127.0.0.1, answered from its own state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Servers
{
    /// <summary>
    ///     GET /query/device-info and /query/apps; POST /launch/{id} (404 for an unknown id) and
    ///     /keypress/{key}, where power toggles a TV between PowerOn and DisplayOff.
    /// </summary>
    public class RokuPlayer : Server
    {
        private readonly string name;
        private readonly string serial;
        private readonly bool isTv;
        private List<string[]> apps;

        /// <param name="apps">Each "id:type:name", such as "12:appl:Netflix".</param>
        public RokuPlayer(int port, string name, string serial, bool isTv, string powerMode, IEnumerable<string> apps)
            : base(port)
        {
            this.name = name;
            this.serial = serial;
            this.isTv = isTv;
            PowerMode = powerMode;
            SetApps(apps);
        }

        public string PowerMode { get; private set; }

        public void SetApps(IEnumerable<string> apps)
        {
            this.apps = apps.Select(a => a.Split(':', 3)).ToList();
        }

        protected override (int status, string body) answer(string method, string path)
        {
            var parts = path.Split('/', 3, StringSplitOptions.RemoveEmptyEntries);
            var what = method + " " + parts.FirstOrDefault();

            if (what == "GET query" && path == "/query/device-info")
            {
                // Only four fields are given here, whereas a Roku's device-info answer holds many
                // more, such as model and software details.
                var info = new XElement("device-info",
                    new XElement("serial-number", serial),
                    new XElement("friendly-device-name", name),
                    new XElement("is-tv", isTv ? "true" : "false"),
                    new XElement("power-mode", PowerMode));
                return (200, info.ToString());
            }

            if (what == "GET query" && path == "/query/apps")
            {
                // Each app carries id and type but no version attribute, which a Roku's apps list
                // also gives.
                var list = new XElement("apps", apps.Select(a =>
                    new XElement("app", new XAttribute("id", a[0]), new XAttribute("type", a.ElementAtOrDefault(1) ?? String.Empty), a.ElementAtOrDefault(2))));
                return (200, list.ToString());
            }

            if (what == "POST launch" && parts.Length == 2)
            {
                return (apps.Any(a => a[0] == parts[1]) ? 200 : 404, String.Empty);
            }

            if (what == "POST keypress" && parts.Length == 2)
            {
                // Only power changes state; every other key gets 200 and does nothing, unlike a
                // Roku, where keys act on its interface.
                if (isTv && parts[1].Equals("power", StringComparison.OrdinalIgnoreCase))
                {
                    PowerMode = PowerMode == "PowerOn" ? "DisplayOff" : "PowerOn";
                }

                return (200, String.Empty);
            }

            return (404, String.Empty);
        }
    }

    /// <summary>
    ///     Stand-in for the licensing server: refuses every request.
    /// </summary>
    public class LicenseServer : Server
    {
        public LicenseServer(int port)
            : base(port)
        {
        }

        protected override (int status, string body) answer(string method, string path)
        {
            return (403, "refused");
        }
    }
}
