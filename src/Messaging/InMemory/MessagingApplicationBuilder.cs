namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Collects the receivers of the messaging application; App starts them.
    /// </summary>
    public class MessagingApplicationBuilder
    {
        public MessagingApplicationBuilder()
        {
            App = new MessagingApplication();
        }

        public MessagingApplication App { get; private set; }

        /// <summary>
        /// Adds the specified receiver.
        /// </summary>
        /// <param name="receiver">The receiver.</param>
        public void Add(InMemoryMessageReceiver receiver)
        {
            App.Add(receiver);
        }
    }
}
