namespace EPiServer.ConnectForSharePoint.SPServices {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2556.0")]
    public delegate void GetTagUrlsCompletedEventHandler(object sender, GetTagUrlsCompletedEventArgs e);
}
