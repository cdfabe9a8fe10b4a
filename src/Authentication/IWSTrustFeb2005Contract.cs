namespace EPiServer.ConnectForSharePoint.Authentication
{
    using System;
    using System.Net.Security;
    using System.Security;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    using EPiServer.ConnectForSharePoint.Configuration;

    /// <summary>
    /// The IWSTrustFeb2005Contract interface.
    /// </summary>
    [ServiceContract]
    public interface IWSTrustFeb2005Contract
    {
        /// <summary>
        /// Begins the issue.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>IAsyncResult.</returns>
        [OperationContract(
        AsyncPattern = true, 
        ProtectionLevel = ProtectionLevel.EncryptAndSign, 
        Action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue", 
        ReplyAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue")]
        IAsyncResult BeginIssue(Message request, AsyncCallback callback, object state);

        /// <summary>
        /// Ends the issue.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        /// <returns>Message.</returns>
        Message EndIssue(IAsyncResult asyncResult);
    }
}
