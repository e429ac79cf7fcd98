/*
 * Base of a link to a server: the address and unit the link found, its linked state and the
 * callbacks through which it reports errors, new devices, device updates and the end of a pass.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onEnd;

        public string Address { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        /// <summary>Temperature unit of the server; true for Celsius.</summary>
        public bool isCentigrade { get; set; }
        /// <summary>Set once the server has been reached.</summary>
        public bool isLinked { get; set; }

        public virtual bool isOnline => isLinked;

        public virtual void Dispose()
        {
            onConsole?.Invoke("[SOLNOTECBaseActions|Dispose]");
            isLinked = false;
        }
    }
}
