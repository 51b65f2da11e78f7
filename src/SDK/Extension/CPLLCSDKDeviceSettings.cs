namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The configuration page of a driver; only the fields the base reads do anything.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        public bool isExtension;
        public bool isDevice;
        public bool useSaveState;
        public bool isTesting;
        /// <summary>
        /// False removes the UI properties of the owner's lists.
        /// </summary>
        public bool hasUi = true;
        /// <summary>
        /// Product the licence key is asked for; non-empty puts a licenseKey item on the page.
        /// </summary>
        public string licenseKey;
        public string licenseBundle;
        /// <summary>
        /// The page offers deviceIPAddress (default defHost) and devicePort (default defPort).
        /// </summary>
        public bool isTcp;
        public string defHost;
        public int defPort;
        /// <summary>
        /// The page offers username and password.
        /// </summary>
        public bool hasLogin;
        public string coverType;
        public string uiTitle;
        public string iconClose;
        public bool promptScreen;
        public bool promptClick;
        public bool promptFields;
        public bool promptPin;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptTileOnly;
        public bool promptPolling;
        public bool promptIcons;
        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;
    }
}
