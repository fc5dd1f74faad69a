using System;
using System.Collections.Generic;

namespace EvveVex.Model {
    /// <summary>
    /// The name of a component.
    /// </summary>
    [Serializable]
    public sealed class ComponentName {

        private ComponentName(string displayName) {
            DisplayName = displayName;
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Creates a component name.
        /// </summary>
        public static ComponentName Create(string name) => new ComponentName(name ?? throw new ArgumentNullException(nameof(name)));

        /// <inheritdoc />
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// A timestamped status message.
    /// </summary>
    [Serializable]
    public class LogMessage {

        /// <summary>
        /// Creates a message.
        /// </summary>
        public LogMessage(DateTime utcTime, string message) {
            UtcTime = utcTime;
            Message = message;
        }

        /// <summary>
        /// Gets the time (UTC) of the message.
        /// </summary>
        public DateTime UtcTime { get; }

        /// <summary>
        /// Gets the message text.
        /// </summary>
        public string Message { get; }
    }

    /// <summary>
    /// The status of a component: its messages.
    /// </summary>
    public class ComponentStatus {

        private readonly List<LogMessage> _messages = new List<LogMessage>();

        /// <summary>
        /// Adds a message.
        /// </summary>
        public void AddMessage(LogMessage message) {
            lock (_messages) {
                _messages.Add(message);
            }
        }
    }

    /// <summary>
    /// An event source that is not configured by users.
    /// </summary>
    public class SimpleEventSource {

        /// <summary>
        /// Creates the event source <paramref name="name"/>.
        /// </summary>
        public SimpleEventSource(ComponentName name, IDependencyResolver resolver) {
            if (name == null) {
                throw new ArgumentNullException(nameof(name));
            }
        }

        /// <summary>
        /// Gets the source's status.
        /// </summary>
        public ComponentStatus Status { get; } = new ComponentStatus();
    }

    /// <summary>
    /// A named value attached to an <see cref="Event"/>.
    /// </summary>
    public class EventProperty {

        /// <summary>
        /// Gets the property name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the property value.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Creates a property.
        /// </summary>
        public static EventProperty Create(string name, object value) => new EventProperty { Name = name, Value = value };
    }

    /// <summary>
    /// An event.
    /// </summary>
    public class Event {

        /// <summary>
        /// Gets or sets the source of the event.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the category of the event.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the system (host) the event comes from.
        /// </summary>
        public string SourceSystem { get; set; }

        /// <summary>
        /// Gets or sets the event name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the event message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the event properties.
        /// </summary>
        public IList<EventProperty> Properties { get; set; }
    }

    /// <summary>
    /// Creates components and says when one was initialized.
    /// </summary>
    public interface IComponentFactory {

        /// <summary>
        /// Occurs when a component was initialized.
        /// </summary>
        event EventHandler<ComponentInitializationEventArgs> ComponentInitialized;
    }

    /// <summary>
    /// Data of <see cref="IComponentFactory.ComponentInitialized"/>.
    /// </summary>
    public class ComponentInitializationEventArgs : EventArgs {

        /// <summary>
        /// Gets the initialized component.
        /// </summary>
        public object Component { get; }
    }

    /// <summary>
    /// A running data source.
    /// </summary>
    public interface IDataPool : IDisposable {

        /// <summary>
        /// Gets the data source's name.
        /// </summary>
        ComponentName ComponentName { get; }

        /// <summary>
        /// Occurs when the data source was disposed.
        /// </summary>
        event EventHandler Disposed;
    }
}
