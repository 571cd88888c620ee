// Stand-in for the home control system's SDK: the members a platform driver calls to publish its
// child entities, and the serial transport a host connects. It keeps what the driver publishes and
// sends, so a host, or a test, can read it back.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.Events;

namespace Crestron.DeviceDrivers.SDK.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T data) { Data = data; }
        public T Data { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>Marks a member the host reads as a property of the entity.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A child entity a platform hands the host, with the controller of its configuration.</summary>
    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController controller)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = controller;
        }

        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>
    /// A serial channel the host lends the driver. The host sets its implementation through the
    /// controller (send takes the channel id and the data) and hands received data to Receive.
    /// </summary>
    public class DriverEntityTransportTxChannel
    {
        private Action<string, string> send;
        private string channelId;

        public event EventHandler<GenericEventArgs<string>> DataReceived;

        public string ChannelId { get { return channelId; } }

        public void SetTransportImplementation(Action<string, string> implementation) { send = implementation; }

        public void UnsetTransportImplementation() { send = null; }

        public void SetChannelId(string id) { channelId = id; }

        /// <summary>Sends through the host's transport; without one the data has nowhere to go.</summary>
        public void Send(string data)
        {
            var current = send;
            if (current == null) throw new InvalidOperationException("No transport is connected");
            current(channelId, data);
        }

        /// <summary>The host hands the driver data that arrived on the channel.</summary>
        public void Receive(string data)
        {
            DataReceived?.Invoke(this, new GenericEventArgs<string>(data));
        }
    }
}
