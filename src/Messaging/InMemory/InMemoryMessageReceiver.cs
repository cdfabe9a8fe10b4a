using System;
using System.Collections.Concurrent;
using System.Threading;
using EPiServer.Logging;

namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Takes messages off an in-memory queue one at a time on a background thread and hands each to
    /// the dispatcher; the queue count drops as messages are taken for handling.
    /// </summary>
    public class InMemoryMessageReceiver
    {
        private static readonly ILogger _logger = LogManager.GetLogger();
        private readonly FanOutMessageDispatcher _dispatcher;
        private readonly BlockingCollection<object> _queue;
        private Thread _thread;

        public InMemoryMessageReceiver(FanOutMessageDispatcher dispatcher, BlockingCollection<object> queue)
        {
            _dispatcher = dispatcher;
            _queue = queue;
        }

        /// <summary>
        /// Starts receiving; a second call while the thread runs does nothing.
        /// </summary>
        public void Start()
        {
            lock (_queue)
            {
                if (_thread != null && _thread.IsAlive)
                {
                    return;
                }
                _thread = new Thread(Receive) { IsBackground = true, Name = "SharePoint message receiver" };
                _thread.Start();
            }
        }

        private void Receive()
        {
            foreach (var message in _queue.GetConsumingEnumerable())
            {
                // A failing message is logged and skipped so the receiver keeps draining the queue.
                try
                {
                    _dispatcher.Dispatch(message);
                }
                catch (Exception ex)
                {
                    _logger.Error("Sharepoint: Failed to handle message " + message.GetType().Name, ex);
                }
            }
        }
    }
}
