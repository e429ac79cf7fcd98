/*
 * What the host sees of a paired device: its id, name, category, the state entries it shows, the
 * actions it offers, and a callback for each change of that state.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension
    {
        string Id { get; }
        string Name { get; }
        DeviceUxCategory UxCategory { get; }
        /// <summary>State entries by name, e.g. "on" = "true".</summary>
        IDictionary<string, string> State { get; }
        IEnumerable<string> Actions { get; }
        /// <summary>Runs an offered action with its value; false when the action is not offered.</summary>
        bool Invoke(string action, string value);
        Action<IPlatformExtension> onChanged { get; set; }
        /// <summary>Category, id, name and state entries in one line.</summary>
        string describe();
    }
}
