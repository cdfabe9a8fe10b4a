using System.Collections.Concurrent;

namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Puts messages on an in-memory queue, in order, for the receiver to take.
    /// </summary>
    public class InMemoryMessageEmitter
    {
        private readonly BlockingCollection<object> _queue;

        public InMemoryMessageEmitter(BlockingCollection<object> queue)
        {
            _queue = queue;
        }

        /// <summary>
        /// Emits the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Emit(object message)
        {
            _queue.Add(message);
        }
    }
}
