/*
 * Stand-in for the Crestron device-driver SDK types the driver names, not the real SDK: the
 * creation arguments and resources a host hands to a platform, the configuration controller the
 * host applies values through, configuration errors, entity values and device categories.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
    }

    public enum DeviceUxCategory
    {
        Light,
        Switch,
        Outlet,
        Shade,
        Entry,
        Fan,
        Lock,
        Thermostat,
        MediaPlayer,
        SecuritySystem,
        Sensor
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A configuration value as the host passes it.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Field id to error message.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { InitialValueSet, AcceptProposal }
    }

    /// <summary>Hands the host's configuration values to the driver's apply delegate.</summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate void SetTransportImplementationFunc(object transport);

        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

        public DelegateDataDrivenConfigurationController(object definition, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, SetTransportImplementationFunc setTransport, Action onChanged)
        {
            this.apply = apply;
        }

        public ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }
}
