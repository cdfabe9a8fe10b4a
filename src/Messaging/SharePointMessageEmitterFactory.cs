/*
 * Manages an in-memory queue keyed by QueueName, which callers can fill, count and drain with
 * SharePoint messages. Initialize connects a receiver on that queue to a FanOutMessageDispatcher
 * over the given registry and starts a messaging application. Emit wraps an SPListItem in a new
 * message of type T and enqueues it through an emitter created on first use.
 */
using System;
using System.Collections.Concurrent;
using EPiServer.ConnectForSharePoint.Messaging.InMemory;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Messaging.Messages;

namespace EPiServer.ConnectForSharePoint.Messaging
{
    public class SharePointMessageEmitterFactory : IMessageEmitterFactory
    {
        /// <summary>
        /// Every queue lookup in this class, including the one in Initialize, uses this key.
        /// </summary>
        internal const string QueueName = "sharepointmod";
        private readonly InMemoryQueueStore queueStore;
        private InMemoryMessageEmitter messageEmmiter;

        public SharePointMessageEmitterFactory()
        {
            queueStore = new InMemoryQueueStore(AppDomain.CurrentDomain);
        }

        public int QueueCount
        {
            get { return queueStore.Get(QueueName).Count; }
        }

        public void Initialize(MessageHandlerRegistry registry)
        {
            // A separate InMemoryQueueStore over the current AppDomain is built here rather than
            // the queueStore field, but the lookup uses the same QueueName.
            var queueStore = new InMemoryQueueStore(AppDomain.CurrentDomain);
            var queue = queueStore.Get(QueueName);

            var dispatcher = new FanOutMessageDispatcher(registry);

            var receiver = new InMemoryMessageReceiver(dispatcher, queue);

            var app = new MessagingApplicationBuilder();
            app.Add(receiver);
            app.App.Start();
        }

        /// <summary>
        /// Discards queued messages; TryTake waits up to 100 ms for each one, so the method returns
        /// once the queue stays empty for 100 ms.
        /// </summary>
        public void Clear()
        {
            BlockingCollection<object> queue = queueStore.Get(QueueName);
            object msg;
            while (queue.TryTake(out msg, 100))
            {
            }  // intentionally blank
        }

        public void Emit<T>(SPListItem item) where T : ISharePointMessage, new()
        {
            var message = new T { Item = item };
            if (messageEmmiter == null)
            {
                // Created on the first Emit and reused by later calls.
                messageEmmiter = new InMemoryMessageEmitter(queueStore.Get(QueueName));
            }
            messageEmmiter.Emit(message);
        }
    }
}
