/*
 * Serves as the registered IServicesHub, giving callers one object for reaching the SharePoint
 * REST services. The endpoint context service is passed straight through from the RESTServiceBase
 * base class. Each of the other four services is resolved on its first read, preferring an
 * instance already registered with the service locator and otherwise creating the concrete REST
 * class. The instance found is kept in a field and returned on later reads.
 */
using EPiServer.ConnectForSharePoint.Rest;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{
    [ServiceConfiguration(typeof(IServicesHub))]
    public class ServicesHub : RESTServiceBase, IServicesHub
    {
        /// <summary>
        /// Caches for the lazily resolved services; each stays null until its property is first
        /// read, and a null value is what triggers resolution.
        /// </summary>
        private IListsViewsService _spListsViewsService;
        private IFilesFoldersService _spFilesFoldersService;
        private IFileStreamService _spFileStreamService;
        private ITagsService _spTagsService;

        public IEndpointContextService<SPRestClient> SPEndpointContextService
        {
            get
            {
                // Not cached here; each read returns whatever the base class currently exposes.
                return this.EndpointContextService;
            }
        }

        public IListsViewsService SPListsViewsService
        {
            get
            {
                if (_spListsViewsService == null)
                {
                    try
                    {
                        // Any exception from the lookup is swallowed, so a failed lookup is
                        // treated like finding nothing and falls through to construction below.
                        ServiceLocator.Current.TryGetExistingInstance(out _spListsViewsService);
                    }
                    catch { }
                    if (_spListsViewsService == null)
                    {
                        _spListsViewsService = new ListsViewsService();
                        // Injects the new instance's dependencies through the locator, because an
                        // object created with new is not wired by the container.
                        ServiceLocator.Current.Buildup(_spListsViewsService);
                    }
                }
                return _spListsViewsService;
            }
        }

        public IFilesFoldersService SPFilesFoldersService
        {
            get
            {
                if (_spFilesFoldersService == null)
                {
                    try
                    {
                        // Same order as SPListsViewsService: a registered instance wins over a
                        // newly built FilesFoldersService.
                        ServiceLocator.Current.TryGetExistingInstance(out _spFilesFoldersService);
                    }
                    catch { }
                    if (_spFilesFoldersService == null)
                    {
                        _spFilesFoldersService = new FilesFoldersService();
                        ServiceLocator.Current.Buildup(_spFilesFoldersService);
                    }
                }
                return _spFilesFoldersService;
            }
        }

        public IFileStreamService SPFileStreamService
        {
            get
            {
                if (_spFileStreamService == null)
                {
                    try
                    {
                        ServiceLocator.Current.TryGetExistingInstance(out _spFileStreamService);
                    }
                    catch { }
                    if (_spFileStreamService == null)
                    {
                        _spFileStreamService = new FileStreamService();
                        ServiceLocator.Current.Buildup(_spFileStreamService);
                    }
                }
                return _spFileStreamService;
            }
        }

        public ITagsService SPTagsService
        {
            get
            {
                if (_spTagsService == null)
                {
                    try
                    {
                        ServiceLocator.Current.TryGetExistingInstance(out _spTagsService);
                    }
                    catch { }
                    if (_spTagsService == null)
                    {
                        _spTagsService = new TagsService();
                        ServiceLocator.Current.Buildup(_spTagsService);
                    }
                }
                return _spTagsService;
            }
        }      
    }
}
