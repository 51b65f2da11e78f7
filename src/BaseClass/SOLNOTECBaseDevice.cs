using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every device shows of itself; not available until a poll answers.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        ///////////////////////////////////////////////////////////////////////
        // Properties                                                        //
        ///////////////////////////////////////////////////////////////////////

        public string ID { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Where the device's protocol is described.
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Device answered its last poll.
        /// </summary>
        public bool isAvailable { get; set; }
    }

    /// <summary>
    /// A device whose items are shown as list buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Button at index was pressed; values are its texts.
        /// </summary>
        public virtual void setPress(int index, string[] values)
        {
            onConsole?.Invoke($"{nameof(SOLNOTECListButtonsDevice)}.{nameof(setPress)}({index}, \"{String.Join(" ", values ?? new string[0])}\")");
        }
    }
}
