/*
 * Hooks the add-on into CMS startup: Initialize subscribes to init completion and to content
 * moves. When initialization completes, one SharePointMessageHandler is registered for the add,
 * update and delete message types of SharePoint content, folders and list items, and the registry
 * is handed to an emitter factory. When a moved content folder is marked deleted, its subfolders
 * and FolderData record are removed, and the SharePoint entry point is cleared if it was that
 * folder.
 */
using System;
using System.Web;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Messaging.Handlers;
using EPiServer.ConnectForSharePoint.Messaging.InMemory;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Logging;
using EPiServer.Packaging;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint
{
    /// <summary>
    /// The dependency makes the EPiServer web initialization module run before this one.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class InitializationModule : PackageInitializer, IConfigurableModule
    {
        private MessageHandlerRegistry registry;
        private static readonly ILogger _logger = LogManager.GetLogger();
        private MessagingApplicationBuilder appBuilder;

        public void MovedContent(object sender, ContentEventArgs contentEventArgs)
        {
            var content = contentEventArgs.ContentLink;
            var contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
            var currentpage = contentRepository.Get<IContent>(content);
            // Only folders are handled, and only when the move leaves them marked deleted; all
            // other moves are ignored.
            if (currentpage as ContentFolder != null && currentpage.IsDeleted)
            {
                var folder = new FolderData();
                // The folder record is looked up by content ID before the subfolders are deleted,
                // and is itself deleted last.
                folder = folder.GetFolder(currentpage.ContentLink.ID);
                var sharepointprocessor = new SharePointProcessor();
                sharepointprocessor.DeleteSubFolders(contentRepository, currentpage as ContentFolder);
                //Check if the current folder is the entry point and reset it
                if (SharePointSettings.Current.EntryPoint.ID == currentpage.ContentLink.ID)
                {
                    // The old folder name is saved before clearing, so the previous entry point
                    // stays known.
                    SharePointSettings.Current.PreviousEntryPointFolderName =
                        SharePointSettings.Current.EntryPointFolderName;
                    SharePointSettings.Current.EntryPoint = ContentReference.EmptyReference;
                    SharePointSettings.Current.EntryPointFolderName = string.Empty;
                }
                FolderData.Delete(folder);
            }
        }

        public override void Initialize(InitializationEngine context)
        {
            _logger.Debug("ConnectForSharePoint AddOn Initialize");
            // Messaging setup waits for InitComplete so handlers are registered once all modules
            // have initialized.
            context.InitComplete += InitializationEngine_InitComplete;
            // This handler runs for every content move, folder or not.
            DataFactory.Instance.MovedContent += this.MovedContent;
        }

        public override void AfterInstall()
        {

        }

        public override void AfterUpdate()
        {

        }

        public override void BeforeUninstall()
        {

        }

        private void InitializationEngine_InitComplete(object sender, EventArgs e)
        {
            InitializeMessagingSystem();
        }

        private void InitializeMessagingSystem()
        {
            _logger.Information("InitializeMessagingSystem");
            // One handler instance serves all nine message types; each cast picks which
            // IMessageHandler<T> registration is made.
            var sharepointMessageHandler = new SharePointMessageHandler();
            registry = new MessageHandlerRegistry();

            //register your message handlers
            registry.Register((IMessageHandler<SharePointContentAddMessage>)sharepointMessageHandler);
            registry.Register((IMessageHandler<SharePointContentUpdateMessage>)sharepointMessageHandler);

            registry.Register((IMessageHandler<SharePointContentDeleteMessage>)sharepointMessageHandler);

            registry.Register((IMessageHandler<SharePointFolderAddMessage>)sharepointMessageHandler);
            registry.Register((IMessageHandler<SharePointFolderUpdateMessage>)sharepointMessageHandler);
            registry.Register((IMessageHandler<SharePointFolderDeleteMessage>)sharepointMessageHandler);

            registry.Register((IMessageHandler<SharePointListItemAddMessage>)sharepointMessageHandler);
            registry.Register((IMessageHandler<SharePointListItemUpdateMessage>)sharepointMessageHandler);
            registry.Register((IMessageHandler<SharePointListItemDeleteMessage>)sharepointMessageHandler);

            // The factory receives the registry only after all nine handlers are registered.
            var factory = new SharePointMessageEmitterFactory();
            factory.Initialize(registry);
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
        }
    }
}
