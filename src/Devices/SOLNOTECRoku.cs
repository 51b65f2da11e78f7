/*
 * Controls one Roku device over ECP HTTP. Link trims and stores the host, installs a new HTTP
 * client, queries device-info and the app list, fills a new SOLNOTECRokuApps, reports it through
 * onAdd and then starts polling every cAliveSeconds. Each poll fetches the app list again and
 * raises onUpdate when availability flips or the app names change. launch, keypress and poll read
 * the shared http field under the sync lock, so requests to the device never overlap. Link
 * replaces Apps, and poll drops its result when Apps was replaced or the object was disposed while
 * the request was running.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;

namespace SOLNOTEC.Devices
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    public class SOLNOTECRoku : SOLNOTECBaseActions
    {
        /// <summary>
        /// Port used when Link is given zero or a negative port.
        /// </summary>
        public const int cPort = 8060;
        /// <summary>
        /// Seconds between app-list polls; the polling backoff maximum is set to the same value.
        /// </summary>
        public const int cAliveSeconds = 60;

        /// <summary>
        /// Trimmed host from Link; a null host becomes empty, which Link rejects.
        /// </summary>
        private string hostAddress;
        private int hostPort = cPort;
        /// <summary>
        /// Current client. Writes go through Interlocked.Exchange, so each replaced client is
        /// returned to exactly one caller, which then disposes it.
        /// </summary>
        private SOLNOTECHttp http;
        /// <summary>
        /// Held for every request on the client, so launch, keypress, poll and Link's queries run
        /// one at a time.
        /// </summary>
        private readonly object sync = new object();
        private SOLNOTECPolling polling;
        /// <summary>
        /// Volatile because poll runs on the polling thread and must see the flag set by Dispose.
        /// </summary>
        private volatile bool disposed;
        private SOLNOTECRokuApps apps;
        private bool isTv;
        private string powerMode = String.Empty;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public SOLNOTECRoku() { }

        ///////////////////////////////////////////////////////////////////////
        // Properties                                                        //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Application list device.
        /// </summary>
        public SOLNOTECRokuApps Apps
        {
            get
            {
                return apps;
            }
            private set
            {
                apps = value;
            }
        }

        /// <summary>
        /// Device reports that it is a TV.
        /// </summary>
        public bool IsTV
        {
            get
            {
                return isTv;
            }
            private set
            {
                isTv = value;
            }
        }

        /// <summary>
        /// Last power mode reported by the device.
        /// </summary>
        public string PowerMode
        {
            get
            {
                return powerMode;
            }
            private set
            {
                powerMode = value;
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(Dispose)}()");

            // Set before polling is torn down, so a poll already in flight drops its result at its
            // disposed check.
            disposed = true;
            polling?.Dispose();
            polling = null;
            // Once the field is null, launch, keypress and poll return without sending anything.
            System.Threading.Interlocked.Exchange( ref http, null )?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Link to specified host.
        /// Use default port if not specified.
        /// Return true if communications seem OK.
        /// </summary>
        public bool Link(string host, int port = cPort)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(Link)}( \"{host}\", {port} )");

            // Trimming here means a host of only spaces becomes empty and fails the validity check
            // below.
            hostAddress = host?.Trim() ?? String.Empty;
            hostPort = port > 0 ? port : cPort;
            try
            {
                // Stops the previous polling first, so an old timer cannot fire during relinking.
                polling?.Dispose();
                polling = null;

                var client = new SOLNOTECHttp( false, true );

                client.onConsole = onConsole;
                client.onException = onException;

                // The && skips client.Link when the host is empty, so no request is attempted with
                // an empty host.
                bool valid = hostAddress != String.Empty && client.Link( $"http://{hostAddress}:{hostPort}", 5, hostPort.ToString() );

                lock( sync )
                {
                    // The swap happens under sync, so any request still running on the old client
                    // finishes before that client is disposed. The new client is installed even
                    // when it is invalid.
                    System.Threading.Interlocked.Exchange( ref http, client )?.Dispose();
                }

                if( !valid )
                {
                    // Invalid host.
                    onInvalidIP?.Invoke( );
                    return false;
                }

                string deviceXml;
                string appsXml = null;

                // Names the query to blame in the error report. It starts at device-info and moves
                // to apps once device-info has answered.
                var which = "/query/device-info";

                // The report is built inside the lock but invoked after it, so error callbacks
                // never run while sync is held.
                Action err = null;

                lock( sync )
                {
                    deviceXml = get( client, "/query/device-info", 2 );
                    if( deviceXml != null )
                    {
                        which = "/query/apps";

                        appsXml = get( client, "/query/apps", 2 );
                    }
                    // A failure of either query makes Link fail, and the report names whichever
                    // path was being requested.
                    if( deviceXml == null || appsXml == null )
                    {
                        err = failure( client, which );
                    }
                }

                if( err != null )
                {
                    // Failed to query device.
                    err( );
                    return false;
                }

                // Malformed XML throws here, and the catch below turns that into a false result.
                var doc = xml( deviceXml );

                // The names are tried in order and the first non-empty one wins, so camel-case
                // names take priority over hyphenated ones and modelName is the last resort.
                string name = get( doc, new[] { "friendlyName", "friendly-device-name", "device-name", "modelName" } );

                // Only the exact text "true" sets IsTV; "True" or a missing element gives false.
                IsTV = get( doc, new[] { "isTv", "is-tv" } ) == "true";

                PowerMode = get( doc, "power-mode" );

                var list = new SOLNOTECRokuApps( this );

                // Base class members.

                var id = get( doc, new[] { "serialNumber", "serial-number" } );

                // With serial "X123" the ID is "Roku_X123"; with an empty serial the host address
                // follows the prefix instead.
                list.ID = "Roku_" + ( id == String.Empty ? hostAddress : id ); // Might be empty, e.g. in simulation.
                list.Name = name == String.Empty ? "Roku" : name; // Might be empty, e.g. in simulation.
                list.Address = hostAddress;

                list.Manufacturer = "Roku";
                list.Model = get( doc, new[] { "modelName", "friendly-model-name" } );
                list.SerialNumber = id;
                list.FirmwareVersion = get( doc, "software-build" );

                list.onConsole = onConsole;
                list.onException = onException;

                // Applications.
                list.UpdateApps( parseApps( appsXml ) );

                // Apps is published only after it is fully filled, and replacing it here makes any
                // poll still holding the previous list discard its result.
                Apps = list;
                onConsole?.Invoke( $"{nameof( SOLNOTECRoku )}.{nameof( Link )}( \"{list.Name}\", \"{list.Model}\", isTV: \"{IsTV}\", PowerMode: \"{PowerMode}\", Apps.Count: \"{list.Apps.Count}\" )" );

                // The list is announced before polling starts, so onUpdate cannot arrive before
                // onAdd.
                onAdd?.Invoke(list);

                polling = new SOLNOTECPolling();
                polling.onConsole = onConsole;
                polling.onException = onException;
                polling.backoffMaximum = cAliveSeconds;
                // poll runs on each timeout, first after cAliveSeconds.
                polling.onTimedout = poll;
                polling.Start( cAliveSeconds );

                return true;
            }
            catch( Exception ex )
            {
                // On an exception Link returns false. The client swapped in above stays installed,
                // and polling is not running if the failure happened before it was created.
                onException?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(Link)}(...)", ex);
            }
            return false;
        }

        /// <summary>
        /// Set new or replacement console.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            console?.Invoke( $"{nameof( SOLNOTECRoku )}.{nameof( setConsole )}(...)" );
            onConsole = console;
            // The field is read once into a local, so a concurrent Dispose cannot null it between
            // the check and the assignment.
            var client = http;
            if( client != null )
            {
                client.onConsole = console;
            }
            if( Apps != null )
            {
                Apps.onConsole = console;
            }
            if( polling != null )
            {
                polling.onConsole = console;
            }
        }

        /// <summary>
        /// Return response text from GET request, or null if it failed.
        /// </summary>
        private string get(SOLNOTECHttp client, string command, int retries)
        {
            onConsole?.Invoke($"{nameof( SOLNOTECRoku )}.{nameof( get )}: {command}");

            var response = client.getString(command, retries);
            // Any text received is discarded unless the client reports success, so callers treat
            // null as "no usable answer".
            if (!client.Succeeded)
            {
                return null;
            }

            return response;
        }

        /// <summary>
        /// Return an Action that reports a failed communication attempt.
        /// </summary>
        private Action failure(SOLNOTECHttp client, string command)
        {
            onConsole?.Invoke($"{nameof( SOLNOTECRoku )}.{nameof( failure )}: {command}");

            // A request that got no answer is reported through onErrata with the path; an answered
            // request with a bad status goes through onError with that status.
            if (!client.Answered)
            {
                string reason = client.NoAnswerReason;
                onConsole?.Invoke($"{nameof( SOLNOTECRoku )}.{nameof( get )}: {command} NoAnswerReason: \"{reason}\"");

                return () => { onErrata?.Invoke($"{nameof(SOLNOTECRoku)}: \"{command}\""); };
            }

            int status = client.Status;
            // A 403 status is annotated, giving for example "SOLNOTECRoku: status 403 maximum
            // connections".
            string limit = (status == 403) ? " maximum connections" : string.Empty;

            return () => { onError?.Invoke($"{nameof(SOLNOTECRoku)}: status {status}{limit}"); };
        }

        /// <summary>
        /// Launch application, input, or screensaver.
        /// Return true if we can tell we succeeded.
        /// </summary>
        public bool launch(SOLNOTECRokuApp app)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(launch)}( \"{app}\" )");

            // A null app fails at once, before any request is made.
            if(app == null)
            {
                return false;
            }

            SOLNOTECHttp client;

            string err = null;

            // The lock is held across pwr, including its 2-second sleep, so keypress and poll wait
            // until the launch completes.
            lock (sync)
            {
                client = http;
                if(client == null)
                {
                    return false;
                }

                try
                {
                    // Try to wake up TV before commanding it.
                    if (IsTV)
                    {
                        // Runs only when the last Link reported a TV; a failed power check does
                        // not stop the launch.
                        pwr(client);
                    }

                    // The id is escaped, so an id containing spaces or slashes stays a single path
                    // segment.
                    client.postNoResponse($"/launch/{Uri.EscapeDataString(app.Id)}", 1);
                    if (client.Succeeded)
                    {
                        onConsole?.Invoke($"{nameof(launch)}( \"{app.Name}\" ) success.");
                        return true;
                    }

                    // The reason is captured under the lock and reported through onError after the
                    // lock is released.
                    err = client.Answered
                        ? $"response status {client.Status}"
                        : client.NoAnswerReason;
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"{nameof(SOLNOTECRoku)}.launch(...)", ex);
                    return false;
                }
            }

            onError?.Invoke($"{nameof(launch)}( \"{app.Name}\" ) {err}");

            return false;
        }

        /// <summary>
        /// Send ECP keypress.
        /// Return true if we can tell we succeeded.
        /// </summary>
        public bool keypress(string key)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(keypress)}: {key}");

            lock (sync)
            {
                var client = http;
                if (client == null)
                {
                    return false;
                }

                try
                {
                    // For example, key "Home" posts to "/keypress/Home". Failures are logged only
                    // to the console, not to onError.
                    client.postNoResponse($"/keypress/{Uri.EscapeDataString(key)}", 1);
                    bool success = client.Succeeded;
                    var status = success
                        ? "succeeded"
                        : client.Answered
                            ? $"response status {client.Status}"
                            : client.NoAnswerReason;
                    onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(keypress)}: {key} {status}");
                    return success;
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"{nameof(SOLNOTECRoku)}.keypress(...)", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Ask device to power up if it will, in case it needs it.
        /// </summary>
        private void pwr(SOLNOTECHttp client)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(pwr)}(...)");

            // Uses a single retry; if it fails, the method returns quietly and the caller goes on
            // to send its command.
            var deviceXml = get(client, "/query/device-info", 1);
            if (deviceXml == null)
            {
                return;
            }

            try
            {
                // PowerMode is refreshed here as a side effect, so it reflects the latest check
                // rather than the value from Link.
                PowerMode = get( xml( deviceXml ), "power-mode" );
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(pwr)}(...)", ex);
                return;
            }

            // Only "PowerOn" skips the key; any other mode, including an empty one, sends power.
            if( PowerMode == "PowerOn" )
            {
                return;
            }

            client.postNoResponse("/keypress/power", 1);
            var success = client.Succeeded;
            var status = success
                ? "succeeded"
                : client.Answered
                    ? $"response status {client.Status}"
                    : client.NoAnswerReason;
            onConsole?.Invoke($"{nameof(pwr)}() PowerMode: {PowerMode} {status}");

            if (success)
            {
                // Give screen some time before we commit ECP/launch.

                System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Query device for app list, and update it on a timer while this object exists.
        /// </summary>
        private void poll()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(poll)}(...)");

            // This snapshot is compared with Apps after the request, so results for a list that
            // Link has since replaced are ignored.
            var list = Apps;
            if (list == null)
            {
                return;
            }

            bool answered;
            string response = null;
            SOLNOTECHttp client;

            lock (sync)
            {
                client = http;
                if (client == null)
                {
                    return;
                }

                try
                {
                    response = get( client, "/query/apps", 2 );
                    // Availability is taken from whether the device answered at all, even with an
                    // error status. get still returns null in that case, so the app list is left
                    // alone.
                    answered = client.Answered;
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(poll)}(...)", ex);
                    answered = false;
                }
            }

            // Checked after the lock is released, because Dispose or Link may have run while the
            // request was in flight.
            if (disposed || list != Apps) return;

            if (answered)
            {
                polling?.Succeeded();
            }
            else
            {
                polling?.Failed();
            }

            // The list is updated only when a usable response arrived and the sequence of app
            // names differs.
            bool changed = response != null && list.UpdateApps( parseApps( response ) );

            // Notify of all changes, including late discoveries.

            if (list.isAvailable == answered && !changed)
            {
                return;
            }

            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(poll)}(...) " +
                $"communications {(answered ? "succeeded" : "failed")} " +
                $"{(changed ? $"primed {list.Apps.Count} apps" : String.Empty)}");

            list.isAvailable = answered;

            onUpdate?.Invoke(list);
        }

        /// <summary>
        /// Parse apps from XML.
        /// </summary>
        private List<SOLNOTECRokuApp> parseApps(string text)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(parseApps)}(...)");

            var result = new List<SOLNOTECRokuApp>();
            try
            {
                // The expression "//app" finds app elements at any depth.
                XmlNodeList nodes = xml( text )?.SelectNodes("//app");
                if( nodes == null )
                {
                    return result;
                }

                foreach (XmlNode node in nodes)
                {
                    var app = new SOLNOTECRokuApp
                    {
                        Id = node.Attributes?["id"]?.Value ?? String.Empty,
                        Type = node.Attributes?["type"]?.Value ?? String.Empty,
                        version = node.Attributes?["version"]?.Value ?? String.Empty,
                        Name = node.InnerText?.Trim() ?? String.Empty,
                    };

                    // Entries without an id or with blank text are skipped.
                    if (app.Id == String.Empty || app.Name == String.Empty)
                    {
                        continue;
                    }

                    // Only "appl" (applications) and "tvin" (TV inputs) are kept; every other type
                    // is dropped.
                    if(app.Type != "appl" && app.Type != "tvin")
                    {
                        continue;
                    }

                    result.Add(app);
                }
            }
            catch (Exception ex)
            {
                // After an exception, the apps collected so far are returned; this is empty if the
                // text itself failed to parse.
                onException?.Invoke($"{nameof(SOLNOTECRoku)}.{nameof(parseApps)}(...)", ex);
            }

            return result;
        }

        /// <summary>
        /// Read an XML document from text.
        /// </summary>
        private XmlDocument xml( string text )
        {
            onConsole?.Invoke($"{nameof( SOLNOTECRoku )}.{nameof( xml )}(...)");

            // With no resolver, the parser fetches no external resources referenced by the text.
            var doc = new XmlDocument { XmlResolver = null };
            // Throws for malformed text, and for null text through Trim; callers catch both.
            doc.LoadXml(text.Trim());

            return doc;
        }

        /// <summary>
        /// Query XML document and return unique inner text trimmed, or empty string if it doesn't exist.
        /// </summary>
        private string get( XmlDocument doc, string cmd )
        {
            onConsole?.Invoke($"{nameof( SOLNOTECRoku )}.{nameof( get )}: {cmd}");

            // cmd is inserted unescaped into "//cmd", which returns the first element with that
            // name at any depth in document order. A missing element gives an empty string.
            return doc?.SelectSingleNode( $"//{cmd}" )?.InnerText?.Trim() ?? String.Empty;
        }

        /// <summary>
        /// Query XML document and return first extant, unique inner text trimmed, or empty string if none exist.
        /// </summary>
        private string get( XmlDocument doc, string[] names )
        {
            onConsole?.Invoke($"{nameof( SOLNOTECRoku )}.{nameof( get )}: {String.Join( " ", names )}");

            foreach( var name in names )
            {
                var value = get( doc, name );

                // An element that is present but blank counts as missing, so the next name is
                // tried.
                if( value != String.Empty )
                {
                    return value;
                }
            }

            return String.Empty;
        }
    }
}
