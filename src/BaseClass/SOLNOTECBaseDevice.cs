/*
 * Identity, availability and polling settings shared by every device, with the refs of the
 * features a device is built from (members) and its console and exception sinks.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public bool hasPolling { get; set; }
        public int pollingSeconds { get; set; }
        public int pollingMin { get; set; }
        public int pollingMax { get; set; }
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        /// <summary>Refs of the features the device is built from.</summary>
        public List<string> members { get; } = new List<string>();

        /// <summary>A device whose state is pushed to it has nothing to poll.</summary>
        public virtual void pollingUpdate()
        {
            onConsole?.Invoke($"[SOLNOTECBaseDevice|pollingUpdate] {ID} has no polling");
        }
    }
}
