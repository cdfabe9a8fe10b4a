/*
 * Receives SharePoint add, update and delete messages for folders, documents and list items, and
 * passes each one to an ISharePointProcessor that is created on first use. Folder operations,
 * document deletes and list item updates and deletes run inline inside a PrincipalPreserver. That
 * preserver gives the call the CmsAdmins role and restores the previous principal afterwards. Any
 * exception from those calls is logged and swallowed, and an AccessDeniedException also logs two
 * configuration hints. Content add, content update and list item add are passed to
 * ProcessingThreadManager together with the processor instead.
 */
using System;
using System.Security.Principal;
using EPiServer.ConnectForSharePoint.Messaging.InMemory;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Processor;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Security;

namespace EPiServer.ConnectForSharePoint.Messaging.Handlers
{
    // The SharePointMessageHandler class is the code that handles messages to the Sharepoint Queue
    public class SharePointMessageHandler : IMessageHandler<SharePointContentAddMessage>,
                                            IMessageHandler<SharePointContentUpdateMessage>,
                                            IMessageHandler<SharePointContentDeleteMessage>,
                                            IMessageHandler<SharePointFolderAddMessage>,
                                            IMessageHandler<SharePointFolderUpdateMessage>,
                                            IMessageHandler<SharePointFolderDeleteMessage>,
                                            IMessageHandler<SharePointListItemAddMessage>,
                                            IMessageHandler<SharePointListItemUpdateMessage>,
                                            IMessageHandler<SharePointListItemDeleteMessage>
    {
        #region Fields

        /// <summary>
        /// Comes from LogManager in the public constructor, or is injected through the internal
        /// one.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Stays null after the public constructor until the processor property fills it on the
        /// first message; the internal constructor sets it up front.
        /// </summary>
        private ISharePointProcessor _documentProcessor;
        /// <summary>
        /// This and error2 are logged only by showErrorHelperMessages, after an
        /// AccessDeniedException.
        /// </summary>
        private string error1 = "* Verify that CmsAdmins virtual role exists in the web.config file and that it maps to the \"Administrators\" user group.";
        private string error2 = "* Verify that CmsAdmins role or the role that the CmsAdmins role maps to has full access to the folder specified in the \"Connect for Sharepoint\" configuration.";
        /// <summary>
        /// Each handler instance has its own manager, and it receives every content add, content
        /// update and list item add message.
        /// </summary>
        internal ProcessingThreadManager _threadManager = new ProcessingThreadManager();

        #endregion

        #region Constructors

        /// <summary>
        /// Sets only the logger, so the first handled message creates the processor through
        /// SharePointProcessorFactory.
        /// </summary>
        public SharePointMessageHandler()
        {
            _logger = LogManager.GetLogger();
        }

        /// <summary>
        /// If the injected processor is non-null, the processor property returns it and the factory
        /// is never used.
        /// </summary>
        internal SharePointMessageHandler(ILogger theLogger, ISharePointProcessor theProcessor)
        {
            _logger = theLogger;
            _documentProcessor = theProcessor;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Writes the two hints in a fixed order (role mapping first, then folder access), as
        /// separate error entries.
        /// </summary>
        private void showErrorHelperMessages()
        {
            _logger.Error(error1);
            _logger.Error(error2);
        }

        /// <summary>
        /// Resolves the processor once and caches it in _documentProcessor, so every later message
        /// reuses the same instance.
        /// </summary>
        private ISharePointProcessor processor
        {
            get
            {
                if (_documentProcessor != null)
                {
                    return _documentProcessor;
                }
                var d = new SharePointProcessorFactory();
                _documentProcessor = d.GetSharePointProcessor();
                return _documentProcessor;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Runs under the CmsAdmins principal and catches every exception, so a failing folder add
        /// never propagates out of Handle.
        /// </summary>
        public void Handle(SharePointFolderAddMessage message)
        {
            // The preserver is disposed after the catch block has run, so logging still happens
            // under the swapped principal.
            using (new PrincipalPreserver())
            {
                try
                {
                    processor.AddFolder(message.Item);
                }
                catch (Exception e)
                {
                    _logger.Error("Error AddFolder", e);
                    // Access errors get extra hints because the call runs with the CmsAdmins role,
                    // so that role's mapping and folder rights decide the outcome.
                    if (e is AccessDeniedException)
                    {
                        showErrorHelperMessages();
                    }
                    // this catch statement is just here to prevent  the message from bubbling up to the client
                }
            }
        }

        /// <summary>
        /// Same pattern as the folder add: runs inline under CmsAdmins, and errors are logged, not
        /// thrown.
        /// </summary>
        public void Handle(SharePointFolderUpdateMessage message)
        {
            using (new PrincipalPreserver())
            {
                try
                {
                    processor.UpdateFolder(message.Item);
                }
                catch (Exception e)
                {
                    _logger.Error("Error UpdateFolder", e);
                    if (e is AccessDeniedException)
                    {
                        showErrorHelperMessages();
                    }
                }
            }
        }

        public void Handle(SharePointFolderDeleteMessage message)
        {
            using (new PrincipalPreserver())
            {
                try
                {
                    processor.DeleteFolder(message.Item);
                }
                catch (Exception e)
                {
                    _logger.Error("Error DeleteFolder", e);
                    if (e is AccessDeniedException)
                    {
                        showErrorHelperMessages();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the inline handlers, this method has no PrincipalPreserver or catch of its own;
        /// the processor property is still resolved here, on the caller's thread, before the
        /// handoff.
        /// </summary>
        public void Handle(SharePointContentAddMessage message)
        {
            // Spawn the call off to a separate thread so that longhaul download operations don't block the EPiServer
            // message queue.
            _threadManager.AddThread(processor, message);
        }

        public void Handle(SharePointContentUpdateMessage message)
        {
            // Spawn the call off to a separate thread so that longhaul download operations don't block the EPiServer
            // message queue.
            _threadManager.AddThread(processor, message);
        }

        /// <summary>
        /// Document deletes run inline, unlike document adds and updates, which go to the thread
        /// manager.
        /// </summary>
        public void Handle(SharePointContentDeleteMessage message)
        {
            using (new PrincipalPreserver())
            {
                try
                {
                    processor.DeleteDocument(message.Item);
                }
                catch (Exception e)
                {
                    _logger.Error("Error DeleteDocument", e);
                    if (e is AccessDeniedException)
                    {
                        showErrorHelperMessages();
                    }
                }
            }
        }

        /// <summary>
        /// List item adds go to the thread manager, while list item updates and deletes below run
        /// inline.
        /// </summary>
        public void Handle(SharePointListItemAddMessage message)
        {
            // Spawn the call off to a separate thread so that longhaul download operations don't block the EPiServer
            // message queue.
            _threadManager.AddThread(processor, message);
        }

        /// <summary>
        /// Runs inline under CmsAdmins; failures are logged and, for AccessDeniedException,
        /// followed by the hints.
        /// </summary>
        public void Handle(SharePointListItemUpdateMessage message)
        {
            using (new PrincipalPreserver())
            {
                try
                {
                    processor.UpdateListItem(message.Item);
                }
                catch (Exception e)
                {
                    _logger.Error("Error UpdateListItem", e);
                    if (e is AccessDeniedException)
                    {
                        showErrorHelperMessages();
                    }
                }
            }
        }

        public void Handle(SharePointListItemDeleteMessage message)
        {
            using (new PrincipalPreserver())
            {
                try
                {
                    processor.DeleteListItem(message.Item);
                }
                catch (Exception e)
                {
                    _logger.Error("Error DeleteListItem", e);
                    if (e is AccessDeniedException)
                    {
                        showErrorHelperMessages();
                    }
                }
            }
        }
        #endregion
    }

    // The PrincipalPreserver class is used as a "using" block to set the EPiServer.Security.PrincipalInfo.CurrentPrincipal
    // being the end-user's to the CMS admin's principal to manipulate the Sharepoint data, and then set it back to what
    // it was originally at the end of the method call.  This ensures that access rights are preserved.
    public class PrincipalPreserver : IDisposable
    {
        /// <summary>
        /// The principal captured at construction, which Dispose puts back.
        /// </summary>
        private IPrincipal p;
        /// <summary>
        /// Saves the current principal, then replaces it with a GenericPrincipal named "Sharepoint
        /// Processor" holding only the CmsAdmins role. Use it in a using block so the original is
        /// restored even when the body throws.
        /// </summary>
        public PrincipalPreserver()
        {
            p = PrincipalInfo.CurrentPrincipal;
            PrincipalInfo.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("Sharepoint Processor"), new[] { "CmsAdmins" });
        }
        /// <summary>
        /// With nested preservers, the inner one restores the outer's swapped principal, and the
        /// outer one then restores the original.
        /// </summary>
        public void Dispose()
        {
            // Return the current principal after the method ends
            PrincipalInfo.CurrentPrincipal = p;
        }
    }
}
