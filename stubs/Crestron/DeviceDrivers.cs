// Stand-in for the Crestron Device Driver SDK (Crestron.DeviceDrivers.*), which cannot be had here:
// only the members this driver and the example host call, written from those callers. It keeps what
// a driver publishes and tells the host of definition changes and raised events. Not Crestron's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.Generic.Events;
using Crestron.DeviceDrivers.Generic.Triggers;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    ///     A value of the entity model: a string or a number.
    /// </summary>
    public struct DriverEntityValue
    {
        private readonly string text;
        private readonly long? number;

        private DriverEntityValue(string text, long? number)
        {
            this.text = text;
            this.number = number;
        }

        public static implicit operator DriverEntityValue(string text) => new DriverEntityValue(text, null);

        public static implicit operator DriverEntityValue(long number) => new DriverEntityValue(null, number);

        /// <summary>
        ///     The number, or the text read as one; null when the text is no number.
        /// </summary>
        public long? Number => number ?? (long.TryParse(text, out var n) ? n : (long?) null);

        public override string ToString() => number?.ToString() ?? text ?? String.Empty;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    ///     One item of a configuration page.
    /// </summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public DriverEntityValue? DefaultValue { get; set; }
    }

    /// <summary>
    ///     What the host knows of a driver: the items of its configuration page.
    /// </summary>
    public class DriverDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }
}

namespace Crestron.DeviceDrivers.Generic.Triggers
{
    /// <summary>
    ///     An action the host can run, such as from a scene or a sequence.
    /// </summary>
    public class DriverAction
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public Action Handler { get; set; }
    }
}

namespace Crestron.DeviceDrivers.Generic.Events
{
    /// <summary>
    ///     An event the driver raises for the host.
    /// </summary>
    public class DriverEvent
    {
        public string Id { get; set; }

        public string Label { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>
    ///     Names the class that makes the driver, for the host to find in the driver's assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class DriverEntryPointAttribute : Attribute
    {
        public DriverEntryPointAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>
    ///     The class the host calls to make a driver.
    /// </summary>
    public abstract class DriverControllerFactory
    {
        public abstract SDK.EntityModel.ExtensionDriver CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>
    ///     What the host hands a new driver.
    /// </summary>
    public class DriverControllerCreationArgs
    {
        public DriverDefinition Definition { get; } = new DriverDefinition();

        /// <summary>
        ///     The host's debug switch.
        /// </summary>
        public DriverLogger Logger { get; } = new DriverLogger();
    }

    public class DriverLogger
    {
        public bool DebugEnabled { get; set; }
    }

    /// <summary>
    ///     The host's services for a driver.
    /// </summary>
    public class DriverImplementationResources
    {
        public DriverLogger InitLogger { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args)
        {
            return new DriverImplementationResources { InitLogger = args.Logger };
        }
    }

    /// <summary>
    ///     Errors of an apply: item id to the text shown beside it.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    ///     The driver's side of its configuration page.
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Validate,
            Initialize,
            Edit
        }

        /// <summary>
        ///     The host applies the values of one step of the page through this.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>
    ///     A configuration controller that hands each apply to a delegate.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        /// <param name="args">Not used here.</param>
        /// <param name="apply">Every apply.</param>
        /// <param name="validate">Not used: this driver passes null.</param>
        /// <param name="stepEntered">Not used: this driver passes null.</param>
        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply, ApplyConfigurationItemValuesFunc validate, Action<string> stepEntered)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }

    /// <summary>
    ///     The base of an extension driver: keeps what it publishes for the host (properties, press
    ///     commands, actions and events) and tells the host of definition changes and raised events.
    /// </summary>
    public abstract class ExtensionDriver : IDisposable
    {
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>
        ///     UI properties, such as a button's text.
        /// </summary>
        public ConcurrentDictionary<string, DriverEntityValue> Properties { get; } = new ConcurrentDictionary<string, DriverEntityValue>();

        /// <summary>
        ///     Press commands of the UI.
        /// </summary>
        public ConcurrentDictionary<string, Action> Commands { get; } = new ConcurrentDictionary<string, Action>();

        public ConcurrentDictionary<string, DriverAction> Actions { get; } = new ConcurrentDictionary<string, DriverAction>();

        public ConcurrentDictionary<string, DriverEvent> Events { get; } = new ConcurrentDictionary<string, DriverEvent>();

        /// <summary>
        ///     Tells the host that the definition (actions, events, properties) changed.
        /// </summary>
        public event Action DefinitionChanged;

        public event Action<DriverEvent> EventRaised;

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        /// <summary>
        ///     Raises a published event; an unknown id raises nothing.
        /// </summary>
        public void RaiseEvent(string id)
        {
            if (Events.TryGetValue(id, out var e))
            {
                EventRaised?.Invoke(e);
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
