using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    using SOLNOTEC.Support;

    /// <summary>
    /// The driver's licence. Its key is asked of the licensing server named by the setting
    /// SOLNOTEC_LICENSE_SERVER (a base URL) when it changes, then every few hours; only a 2xx answer
    /// saying "licensed" licenses. Without that setting nothing is asked and it stays unlicensed.
    /// </summary>
    public class LicenseKey : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Environment variable that names the licensing server.
        /// </summary>
        public const string cServerSetting = "SOLNOTEC_LICENSE_SERVER";

        /// <summary>
        /// Called when isLicensed changes.
        /// </summary>
        public Action onLicensed;
        private readonly string version;
        private readonly int seconds;
        private readonly object sync = new object();
        private readonly object askSync = new object();
        private string product = String.Empty;
        private string bundle = String.Empty;
        private string key = String.Empty;
        private bool asked;
        private volatile bool licensed;
        private bool disposed;
        private SOLNOTECPolling polling;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The licence of assembly, asked again every seconds.
        /// </summary>
        public LicenseKey(Assembly assembly, int seconds)
        {
            version = SOLNOTECLicenseFiles.driverVersion(assembly);
            this.seconds = seconds;
        }

        ///////////////////////////////////////////////////////////////////////
        // Properties                                                        //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The licensing server's last answer licensed the key.
        /// </summary>
        public bool isLicensed => licensed;

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Product the key is for.
        /// </summary>
        public void setID(string id)
        {
            product = id ?? String.Empty;
        }

        /// <summary>
        /// Bundle of products the key may be for.
        /// </summary>
        public void setBundle(string name)
        {
            bundle = name ?? String.Empty;
        }

        /// <summary>
        /// Keep the key of the configuration page, if it has a key item, and ask the licensing
        /// server at once if it changed or was never asked, then every seconds.
        /// </summary>
        public void applyKey(bool exists, bool changed, string key)
        {
            if (!exists)
            {
                return;
            }

            bool now;
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                now = changed || !asked;
                asked = true;
                this.key = key ?? String.Empty;

                if (polling == null)
                {
                    polling = new SOLNOTECPolling { onTimedout = ask };
                    polling.Start(seconds);
                }
            }

            if (now)
            {
                ask();
            }
        }

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                polling?.Dispose();
            }
        }

        /// <summary>
        /// Ask the licensing server about the key.
        /// </summary>
        private void ask()
        {
            var server = Environment.GetEnvironmentVariable(cServerSetting);
            if (String.IsNullOrEmpty(server))
            {
                return;
            }

            bool now;
            lock (askSync)
            {
                using (var http = new SOLNOTECHttp(false, false))
                {
                    var body = http.Link(server, 10, nameof(LicenseKey))
                        ? http.getString($"license?product={Uri.EscapeDataString(product)}&bundle={Uri.EscapeDataString(bundle)}" +
                                         $"&key={Uri.EscapeDataString(key)}&version={Uri.EscapeDataString(version)}", 1)
                        : null;

                    now = http.Succeeded && body?.Trim() == "licensed";
                }
            }

            if (now == licensed)
            {
                return;
            }

            licensed = now;
            onLicensed?.Invoke();
        }
    }
}
