using System.Collections.Generic;
using EPiServer.Configuration;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.Data.Dynamic;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web;


namespace EPiServer.ConnectForSharePoint.Messaging
{
	using EPiServer.ConnectForSharePoint.Messaging.InMemory;
	using EPiServer.ConnectForSharePoint.Models.ViewModels;
	using EPiServer.Core;

	/// <summary>
	/// Handles the communication with the Queue Message Bus.
	/// </summary>
	public interface IMessageEmitterFactory
	{
        /// <summary>
        /// Gets the queue count.
        /// </summary>
        int QueueCount { get; }

        /// <summary>
		/// Initializes with the specified registry.
		/// </summary>
		/// <param name="registry">The registry.</param>
		void Initialize(MessageHandlerRegistry registry);

		/// <summary>
		/// Clears this instance.
		/// </summary>
		void Clear();

		/// <summary>
		/// Emits the specified SP List item.
		/// </summary>
		/// <typeparam name="T">SPListItem passable object</typeparam>
		/// <param name="item">The sp list item.</param>
		void Emit<T>(SPListItem item) where T : ISharePointMessage, new();
	}
}
