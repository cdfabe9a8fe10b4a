namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Handles one kind of message taken from the in-memory queue.
    /// </summary>
    /// <typeparam name="T">The message type handled.</typeparam>
    public interface IMessageHandler<T>
    {
        /// <summary>
        /// Handles the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        void Handle(T message);
    }
}
