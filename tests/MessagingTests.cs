/*
 * Sends one message through the in-memory messaging path and checks that it arrives. A recorder
 * registered in the handler registry is reached through a fan-out dispatcher fed by an in-memory
 * receiver, which the application builder starts on the queue named "tests". An emitter built from
 * a second store, on the same AppDomain and queue name, then emits the message. The test waits for
 * the recorder to get that same instance and for the queue to be left empty.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using EPiServer.ConnectForSharePoint.Messaging.InMemory;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    public class MessagingTests
    {
        private class Recorder : IMessageHandler<SharePointFolderAddMessage>
        {
            /// <summary>
            /// A blocking collection lets the test wait, with a timeout, for the receiver to
            /// deliver instead of polling.
            /// </summary>
            public readonly BlockingCollection<SharePointFolderAddMessage> Handled = new BlockingCollection<SharePointFolderAddMessage>();

            public void Handle(SharePointFolderAddMessage message)
            {
                Handled.Add(message);
            }
        }

        [Fact]
        public void EmittedMessageReachesItsHandlerAndTheQueueDrains()
        {
            // Wired as SharePointMessageEmitterFactory.Initialize wires the add-on's queue, on a queue of its own.
            var queue = new InMemoryQueueStore(AppDomain.CurrentDomain).Get("tests");
            var registry = new MessageHandlerRegistry();
            var recorder = new Recorder();
            registry.Register(recorder);
            var app = new MessagingApplicationBuilder();
            app.Add(new InMemoryMessageReceiver(new FanOutMessageDispatcher(registry), queue));
            app.App.Start();

            var message = new SharePointFolderAddMessage();
            new InMemoryMessageEmitter(new InMemoryQueueStore(AppDomain.CurrentDomain).Get("tests")).Emit(message);

            SharePointFolderAddMessage handled;
            // If nothing is delivered within ten seconds, TryTake returns false and the test fails
            // rather than hanging.
            Assert.True(recorder.Handled.TryTake(out handled, TimeSpan.FromSeconds(10)));
            Assert.Same(message, handled);
            Assert.Equal(0, queue.Count);
        }
    }
}
