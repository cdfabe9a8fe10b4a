namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Hands a message to every handler registered for its type.
    /// </summary>
    public class FanOutMessageDispatcher
    {
        private readonly MessageHandlerRegistry _registry;

        public FanOutMessageDispatcher(MessageHandlerRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// Dispatches the specified message; a message with no registered handler is dropped.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Dispatch(object message)
        {
            foreach (var handle in _registry.GetHandlers(message.GetType()))
            {
                handle(message);
            }
        }
    }
}
