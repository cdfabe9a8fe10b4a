using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// The receivers added through a MessagingApplicationBuilder, started together.
    /// </summary>
    public class MessagingApplication
    {
        private readonly List<InMemoryMessageReceiver> _receivers = new List<InMemoryMessageReceiver>();

        internal void Add(InMemoryMessageReceiver receiver)
        {
            _receivers.Add(receiver);
        }

        /// <summary>
        /// Starts every receiver on its background thread.
        /// </summary>
        public void Start()
        {
            foreach (var receiver in _receivers)
            {
                receiver.Start();
            }
        }
    }
}
