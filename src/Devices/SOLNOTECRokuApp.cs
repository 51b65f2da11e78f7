/*
 * A plain holder for one entry from the Roku app list: id, type, version and name as parsed by
 * SOLNOTECRoku.parseApps, plus an isInput test derived from the type. Launching uses Id, while
 * list comparison and lookup by name use Name.
 */
using System;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECRokuApp
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        private string identifier;
        private string kind;
        private string versionText;
        private string title;

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        public SOLNOTECRokuApp() { }

        /// <summary>
        /// Identifier.
        /// </summary>
        public string Id
        {
            // Escaped into the launch path as "/launch/{Id}".
            get
            {
                return identifier;
            }
            set
            {
                identifier = value;
            }
        }

        /// <summary>
        /// Type.
        /// </summary>
        public string Type
        {
            get
            {
                return kind;
            }
            set
            {
                kind = value;
            }
        }

        /// <summary>
        /// Some kind of version description.
        /// </summary>
        public string version
        {
            get
            {
                return versionText;
            }
            set
            {
                versionText = value;
            }
        }

        /// <summary>
        /// Title.
        /// </summary>
        public string Name
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        /// <summary>
        /// Return true if this is an input port.
        /// </summary>
        public bool isInput
        {
            // True only for Type "tvin". Since parseApps keeps only "appl" and "tvin", every other
            // parsed entry is "appl".
            get
            {
                return Type == "tvin";
            }
        }

        /// <summary>
        /// Return string representation.
        /// </summary>
        public override string ToString()
        {
            // Used when launch logs the app it was given.
            return $"SOLNOTECRokuApp(Id: {Id}, Type: {Type}, Version: {version}, Name: {Name})";
        }
    }
}
