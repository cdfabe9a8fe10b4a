/*
 * Gathers the SharePoint REST endpoint context service and the list/view, file/folder, file stream
 * and tag services behind one interface.
 */
using EPiServer.ConnectForSharePoint.Rest;

namespace EPiServer.ConnectForSharePoint.SPServices
{
    public interface IServicesHub
    {
        IEndpointContextService<SPRestClient> SPEndpointContextService { get; }
        IListsViewsService SPListsViewsService { get; }
        IFilesFoldersService SPFilesFoldersService { get; }        
        IFileStreamService SPFileStreamService { get; }        
        ITagsService SPTagsService { get; }       
    }   
}
