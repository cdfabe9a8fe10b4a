using System;
using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Holds the handlers registered for each message type; one handler may be registered for
    /// several types.
    /// </summary>
    public class MessageHandlerRegistry
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, List<Action<object>>> _handlers = new Dictionary<Type, List<Action<object>>>();

        /// <summary>
        /// Registers the handler for messages of type T.
        /// </summary>
        /// <param name="handler">The handler.</param>
        public void Register<T>(IMessageHandler<T> handler)
        {
            lock (_lock)
            {
                List<Action<object>> handlers;
                if (!_handlers.TryGetValue(typeof(T), out handlers))
                {
                    handlers = new List<Action<object>>();
                    _handlers.Add(typeof(T), handlers);
                }
                handlers.Add(message => handler.Handle((T)message));
            }
        }

        /// <summary>
        /// Gets the handlers registered for the message type, or none.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        internal IList<Action<object>> GetHandlers(Type messageType)
        {
            lock (_lock)
            {
                List<Action<object>> handlers;
                return _handlers.TryGetValue(messageType, out handlers) ? handlers.ToArray() : new Action<object>[0];
            }
        }
    }
}
