using EPiServer.ConnectForSharePoint.Rest;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{
	/// <summary>
	/// Registers this class as the default endpoint context service.
	/// </summary>
	[ServiceConfiguration(typeof(IEndpointContextService<SPRestClient>))]
	public class EndpointContextService : IEndpointContextService<SPRestClient>
	{
	    private SPRestClient _endpointContext;

        /// <summary>
        /// The endpoint context to use. Can be customized by using a custom EndpointContextService
        /// </summary>
        public SPRestClient EndpointContext 
		{
            get
            {
				// One client is created on first access and reused for the lifetime of this
				// instance.
				if (_endpointContext == null)
				{
					_endpointContext = new SPRestClient();
				}
                return _endpointContext;
            }
	        set
	        {
	            _endpointContext = value;
	        }
		}
	}
}
