/*
 * Runs SharePoint messages on the thread pool with a cap on how many run at once. Each queued
 * message gets a ThreadContext whose AutoResetEvent its worker sets when it finishes, and the list
 * of these events counts the slots in use. When every slot is taken, AddThread waits up to five
 * minutes for any worker to finish, reuses that slot, or else only logs a warning and does not
 * queue the message. The cap comes from app settings at construction, and an out-of-range value
 * throws there.
 */
using System;
using System.Configuration;
using System.Threading;
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Messaging.Handlers;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using EPiServer.ConnectForSharePoint.Configuration;

namespace EPiServer.ConnectForSharePoint.Processor
{
    public class ProcessingThreadManager
    {
        private readonly ILogger logger;
        /// <summary>
        /// Upper bound for the configured thread count; it also keeps the event list well under the
        /// 64-handle limit of WaitAny and WaitAll.
        /// </summary>
        internal static int MaxThreadCount = 16;
        internal static int DefaultThreadCount = 4;
        internal static int DefaultWaitTimeSpanInMinutes = 5;
        /// <summary>
        /// Starts at the default and is replaced only when the app setting is present.
        /// </summary>
        private int maxThreads = DefaultThreadCount;
        private readonly object addThreadLock = new object();
        /// <summary>
        /// Holds one event per queued worker. It never grows past maxThreads, because AddThread
        /// adds only when there is room or right after removing one.
        /// </summary>
        private readonly List<AutoResetEvent> resetEventList = new List<AutoResetEvent>();

        public ProcessingThreadManager()
        {
            this.logger = LogManager.GetLogger();
            this.GetOptions();
        }

        internal ProcessingThreadManager(IServiceLocator serviceLocator)
        {
            this.logger = serviceLocator.GetInstance<ILogger>();

            this.GetOptions();
        }

        /// <summary>
        /// Add a request to the queue
        /// </summary>
        /// <param name="processor"></param>
        /// <param name="message"></param>
        public void AddThread(ISharePointProcessor processor, SharePointMessage message)
        {
            // The lock keeps the count check, the wait and the list change together, so concurrent
            // callers cannot overfill the list; a caller that must wait blocks the others for up
            // to five minutes.
            lock (this.addThreadLock)
            {
                try
                {
                    if (this.resetEventList.Count == maxThreads)
                    {
                        // Events of finished workers stay signalled until a wait takes them, so
                        // WaitAny returns at once if any worker has already completed.
                        var index = WaitHandle.WaitAny(this.resetEventList.ToArray(), new TimeSpan(0, DefaultWaitTimeSpanInMinutes, 0));
                        if (index != WaitHandle.WaitTimeout)
                        {
                            // WaitAny returns the index into the array copied from this list,
                            // which matches the list as long as the lock holds, so the finished
                            // item's event is the one dropped, and disposed: its worker has
                            // already set it.
                            this.resetEventList[index].Dispose();
                            this.resetEventList.Remove(this.resetEventList[index]);
                            this.AddWorkerToQueue(processor, message);
                        }
                        else
                        {
                            logger.Warning($"Too many long running threads. {message.Item.DisplayName} will be processed the next time the job runs.");
                        }
                    }
                    else
                    {
                        this.AddWorkerToQueue(processor, message);
                    }                    
                }
                catch (Exception ex)
                {
                    logger.Error("Sharepoint : Error adding message ", ex);
                }
            }
        }

        private void AddWorkerToQueue(ISharePointProcessor processor, SharePointMessage message)
        {
            var ctx = new ThreadContext { Message = message, Processor = processor };
            this.resetEventList.Add(ctx.ResetEvent);

            ThreadPool.QueueUserWorkItem(new WaitCallback(this.WorkerThread), ctx);
        }

        private void WorkerThread(object context)
        {
            var threadContext = context as ThreadContext;
            using (new PrincipalPreserver())
            {
                try
                {
                    this.logger.Debug("Processing : " + threadContext.Message.Item.DisplayName);
                    // Only list-item add, content add and content update messages are dispatched;
                    // any other message type just frees its slot.
                    if (threadContext.Message is SharePointListItemAddMessage)
                    {
                        threadContext.Processor.AddListItem(threadContext.Message.Item);
                    }
                    else if (threadContext.Message is SharePointContentAddMessage)
                    {
                        threadContext.Processor.AddDocument(threadContext.Message.Item);
                    }
                    else if (threadContext.Message is SharePointContentUpdateMessage)
                    {
                        threadContext.Processor.UpdateDocument(threadContext.Message.Item);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("Sharepoint: Failed to process request", ex);
                }
            }
            // Set runs after the catch, so a failing processor still frees its slot.
            threadContext.ResetEvent.Set();
        }

        private void GetOptions()
        {
            var maxThreadsString = ConfigurationManager.AppSettings["EPiServer:Sharepoint:MessageThreads"];
            if (maxThreadsString != null)
            {
                // TryParse writes 0 for a non-number, which the range check then rejects. Example:
                // "8" gives 8 threads, while "0", "20" or "abc" throw from the constructor.
                int.TryParse(maxThreadsString, out this.maxThreads);

                //user limit cannot be set sillily high.
                if (this.maxThreads < 1 || this.maxThreads > MaxThreadCount)
                {
                    throw new ArgumentException("maxThreads must be between 1 and " + MaxThreadCount);
                }
            }

            this.logger.Debug("Sharepoint thread count: " + this.maxThreads + " processor count: " + Environment.ProcessorCount);
        }

        internal void WaitAll()
        {
            // Waits up to 30 seconds for all queued events to be signalled.
            WaitHandle.WaitAll(this.resetEventList.ToArray(), new TimeSpan(0,0,30));
        }

        internal class ThreadContext
        {
            public ThreadContext()
            {
                this.Retries = 0;
                this.ResetEvent = new AutoResetEvent(false);
            }

            public AutoResetEvent ResetEvent { get; set; }

            public SharePointMessage Message { get; set; }

            public ISharePointProcessor Processor { get; set; }

            public int Retries { get; set; }
        }
    }
}
