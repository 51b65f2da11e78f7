using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Callbacks by which a device client reports to its owner.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// The device answered with an error.
        /// </summary>
        public Action<string> onError;
        /// <summary>
        /// The device did not answer.
        /// </summary>
        public Action<string> onErrata;
        public Action onInvalidIP;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECBaseActions)}.{nameof(Dispose)}()");
        }
    }
}
