using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.Messaging
{
    /// <summary>
    /// This class generates a SharePointProcessor object 
    /// </summary>
    public class SharePointProcessorFactory
    {
        #region Fields

        private IServiceLocator _serviceLocator;

        #endregion

        #region Constructors

        public SharePointProcessorFactory()
        {
            _serviceLocator = ServiceLocator.Current;
        }

        internal SharePointProcessorFactory(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns an ISharePointProcessor object
        /// </summary>
        /// <returns>A ISharePointProcessor</returns>
        public ISharePointProcessor GetSharePointProcessor()
        {
            try
            {
                // Falls back to the default processor when resolution throws, e.g. when no
                // ISharePointProcessor is registered.
                return _serviceLocator.GetInstance<ISharePointProcessor>();
            }
            catch
            {
                // well, the ISharePointProcessor hasn't been registered with structure map, let's use
                // the default one.
                return new SharePointProcessor();
            }
        }

        // this method is here for unit testing purposes only.  It gets a SharePointProcessor that
        // has been set up with a mocked ContentProvider and FileStreamService
        internal ISharePointProcessor GetSharePointProcessor(IContentProviderHelper contentHelper, IFileStreamService fileStreamService, IListsViewsService listViewService, IAccessRightsHelper accessRightsHelper)
        {
            // Here a throw from GetInstance propagates; only a null result triggers the fallback
            // built from the supplied helpers.
            var processor = _serviceLocator.GetInstance<ISharePointProcessor>();
            if (processor == null)
            {
                return new SharePointProcessor(_serviceLocator, contentHelper, fileStreamService, listViewService, accessRightsHelper);
            }
            return processor;
        }

        #endregion
    }
}
