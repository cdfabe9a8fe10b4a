using System;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;

namespace EPiServer.ConnectForSharePoint.Providers.Constructions
{
    /// <summary>
    /// Fills in a default content item from a wrapped site item; several builders may handle the
    /// same type, each refining the previous result.
    /// </summary>
    public interface ISharePointDataBuilder
    {
        /// <summary>
        /// Determines whether this builder can handle the requested model type or not.
        /// </summary>
        /// <param name="requestedType"></param>
        /// <returns></returns>
        bool HandleType(Type requestedType);

        /// <summary>
        /// Builds SharePoint model by contentLink.
        /// </summary>
        /// <param name="contentLink"></param>
        /// <returns></returns>
        IContent Build(IContent content, ContentReference contentLink, ContentReference parentLink, IModelWrapper modelWrapper);
    }
}
