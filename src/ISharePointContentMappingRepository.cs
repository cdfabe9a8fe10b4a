/*
 * Translates between content links, mapping keys and mapped identities, which can be found by link
 * or by GUID, and deletes the mapping for a link.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System;

namespace EPiServer.ConnectForSharePoint
{
    public interface ISharePointContentMappingRepository
    {
        void Delete(ContentReference contentLink);

        ContentReference GetContentLink(string mappingKey);

        MappedIdentity GetIdentity(ContentReference contentLink);

        MappedIdentity GetIdentity(Guid contentGuid);
    }
}
