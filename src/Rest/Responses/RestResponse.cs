/*
 * Generic shape for deserializing SharePoint REST JSON whose items sit under d.results.
 */
using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Rest.Responses
{
    public class RestResponse<TResult>
    {
        public D<TResult> d { get; set; }
    }

    public class D<TResult>
    {
        public List<TResult> results { get; set; }
    }
}
