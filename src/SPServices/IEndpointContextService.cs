namespace EPiServer.ConnectForSharePoint.SPServices
{
    /// <summary>
    /// EndpointContextService with a custom binding configuration.
    /// </summary>
    /// <typeparam name="T">The client being using the service</typeparam>
    public interface IEndpointContextService<T>
    {
        /// <summary>
        /// Gets the endpoint context.
        /// </summary>
        T EndpointContext { get; }
    }
}
