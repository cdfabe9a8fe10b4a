using System;
using System.Collections.Concurrent;

namespace EPiServer.ConnectForSharePoint.Messaging.InMemory
{
    /// <summary>
    /// Gives one queue per name per AppDomain: every store made for the same AppDomain returns the
    /// same queue for a name.
    /// </summary>
    public class InMemoryQueueStore
    {
        private const string QueuesKey = "EPiServer.ConnectForSharePoint.Messaging.InMemory.Queues";
        private static readonly object _lock = new object();
        private readonly ConcurrentDictionary<string, BlockingCollection<object>> _queues;

        public InMemoryQueueStore(AppDomain domain)
        {
            lock (_lock)
            {
                _queues = domain.GetData(QueuesKey) as ConcurrentDictionary<string, BlockingCollection<object>>;
                if (_queues == null)
                {
                    _queues = new ConcurrentDictionary<string, BlockingCollection<object>>();
                    domain.SetData(QueuesKey, _queues);
                }
            }
        }

        /// <summary>
        /// Gets the queue with the specified name, creating it on first use.
        /// </summary>
        /// <param name="name">The queue name.</param>
        public BlockingCollection<object> Get(string name)
        {
            return _queues.GetOrAdd(name, n => new BlockingCollection<object>(new ConcurrentQueue<object>()));
        }
    }
}
