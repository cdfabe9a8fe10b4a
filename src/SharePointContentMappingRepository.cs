/*
 * Maps between CMS content and SharePoint keys through the CMS identity mapping service. External
 * identifiers are built from the provider name "sharepointcontent" and a key such as
 * ModelWrapper.UniqueKey.
 */
using System;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint
{
    [ServiceConfiguration(typeof(ISharePointContentMappingRepository))]
    public class SharePointContentMappingRepository : ISharePointContentMappingRepository
    {
        private IdentityMappingService _identityMappingService;

        /// <summary>
        /// Resolves the mapping service from the service locator when no service is passed in.
        /// </summary>
        public SharePointContentMappingRepository()
            : this(ServiceLocator.Current.GetInstance<IdentityMappingService>())
        {
        }

        public SharePointContentMappingRepository(IdentityMappingService identityMappingService)
        {
            _identityMappingService = identityMappingService;
        }

        /// <summary>
        /// Deleting a link that has no mapping does nothing; otherwise the mapping is removed by
        /// its external identifier.
        /// </summary>
        public void Delete(ContentReference contentLink)
        {
            var mappedIdentity = _identityMappingService.Get(contentLink);
            if (mappedIdentity != null)
            {
                _identityMappingService.Delete(mappedIdentity.ExternalIdentifier);
            }
        }

        public MappedIdentity GetIdentity(Guid contentGuid)
        {
            return _identityMappingService.Get(contentGuid);
        }

        public MappedIdentity GetIdentity(ContentReference contentLink)
        {
            return _identityMappingService.Get(contentLink);
        }

        public ContentReference GetContentLink(string mappingKey)
        {
            // The true argument asks the service to create a mapping when none exists, so an
            // unseen key gets a new content link here rather than null.
            var mappedIdentity = _identityMappingService.Get(MappedIdentity.ConstructExternalIdentifier("sharepointcontent", mappingKey), true);
            if (mappedIdentity == null)
                return null;

            return mappedIdentity.ContentLink;
        }
    }
}
