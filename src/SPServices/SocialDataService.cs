namespace EPiServer.ConnectForSharePoint.SPServices
{
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// Client of SharePoint's SocialDataService web service (_vti_bin/SocialDataService.asmx),
    /// holding the one operation the add-on calls.
    /// </summary>
    [WebServiceBinding(Name = "SocialDataServiceSoap", Namespace = "http://microsoft.com/webservices/SharePointPortalServer/SocialDataService")]
    public class SocialDataService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The url comes from the application settings; callers may set another one.
        /// </summary>
        public SocialDataService()
        {
            this.Url = global::EPiServer.ConnectForSharePoint.Properties.Settings.Default.EPiServer_ConnectForSharePoint_SPServices_SocialDataService;
        }

        /// <summary>
        /// Gets the social tag terms on the url, at most maximumItemsToReturn of them.
        /// </summary>
        [SoapDocumentMethod("http://microsoft.com/webservices/SharePointPortalServer/SocialDataService/GetTagTermsOnUrl", RequestNamespace = "http://microsoft.com/webservices/SharePointPortalServer/SocialDataService", ResponseNamespace = "http://microsoft.com/webservices/SharePointPortalServer/SocialDataService", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SocialTermDetail[] GetTagTermsOnUrl(string url, [XmlElement(IsNullable = true)] int? maximumItemsToReturn)
        {
            var results = this.Invoke("GetTagTermsOnUrl", new object[] { url, maximumItemsToReturn });
            return (SocialTermDetail[])results[0];
        }
    }

    /// <summary>
    /// A social tag term and the number of tags that use it.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://microsoft.com/webservices/SharePointPortalServer/SocialDataService")]
    public class SocialTermDetail
    {
        public SocialTerm Term { get; set; }

        public long Count { get; set; }
    }

    /// <summary>
    /// A term made available for social tagging.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://microsoft.com/webservices/SharePointPortalServer/SocialDataService")]
    public class SocialTerm
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
