/*
 * Holds the app list for one linked Roku and exposes it as list buttons. Selecting an entry by
 * index through setPress, or by name through launch, sends the chosen app to the owning
 * SOLNOTECRoku's launch. SOLNOTECRoku.Link creates the list and poll refreshes it. UpdateApps
 * swaps in a new list only when the sequence of app names differs and bumps Changes each time, so
 * callers can notice that the list was replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    using SOLNOTEC.BaseClass;

    public class SOLNOTECRokuApps : SOLNOTECListButtonsDevice
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        private readonly SOLNOTECRoku roku;
        /// <summary>
        /// Starts empty; UpdateApps replaces the whole list rather than editing it.
        /// </summary>
        private List<SOLNOTECRokuApp> apps = new List<SOLNOTECRokuApp>();
        /// <summary>
        /// Goes up by one on each replacement and never resets.
        /// </summary>
        private int changes;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public SOLNOTECRokuApps(SOLNOTECRoku roku)
        {
            this.roku = roku;
        }

        ///////////////////////////////////////////////////////////////////////
        // Properties                                                        //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Application list.
        /// </summary>
        public List<SOLNOTECRokuApp> Apps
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
        /// Incrementing count of changes to the application list.
        /// </summary>
        public int Changes
        {
            get
            {
                return changes;
            }
            private set
            {
                changes = value;
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Return first application with specified name, or null if not found.
        /// </summary>
        public SOLNOTECRokuApp Find(string name)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRokuApps)}.{nameof(Find)}(\"{name}\")");

            // The match is exact and case-sensitive. With duplicate names the first in device
            // order wins, and the result is null when nothing matches.
            return Apps.FirstOrDefault(i => i.Name == name);
        }

        /// <summary>
        /// Launch application with specified name, or log and return false if not found.
        /// </summary>
        public bool launch(string name)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRokuApps)}.{nameof(launch)}(\"{name}\")");

            var app = Find(name);
            if (app == null)
            {
                onConsole?.Invoke($"{nameof(SOLNOTECRokuApps)}.{nameof(launch)}(\"{name}\") failed!");
                return false;
            }

            // The result comes from Roku.launch, so false covers both an unknown name and a failed
            // request.
            return roku.launch(app);
        }

        /// <summary>
        /// Launch the application at index.
        /// </summary>
        public override void setPress(int index, string[] values)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRokuApps)}.{nameof(setPress)}(\"{index}\")");

            var list = Apps;
            // An out-of-range index is ignored; for example, index 5 with 5 apps does nothing.
            if (index < 0 || index >= list.Count)
            {
                return;
            }

            // The launch result is discarded because setPress returns nothing.
            roku.launch(list[index]);
        }

        /// <summary>
        /// Return true if the app list actually changed.
        /// Increment the change count when it does.
        /// </summary>
        internal bool UpdateApps(List<SOLNOTECRokuApp> newApps)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECRokuApps)}.{nameof(UpdateApps)}(count: {newApps.Count})");

            // Only names are compared, in order. An entry whose id or type changed under the same
            // name keeps the old objects, while a reordering counts as a change. The count check
            // skips SequenceEqual when the lengths differ.
            if(newApps.Count == Apps.Count && newApps.Select(i => i.Name).SequenceEqual(Apps.Select(i => i.Name)))
            {
                return false;
            }

            Apps = newApps;
            Changes++;
            return true;
        }
    }
}
