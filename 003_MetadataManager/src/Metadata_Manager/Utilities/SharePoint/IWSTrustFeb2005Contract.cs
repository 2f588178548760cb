/*
 * WCF service contract for a WS-Trust February 2005 token Issue request, using the asynchronous
 * Begin/End pattern over raw Message objects.
 */
using System;

namespace Metadata_Manager.Utilities.SharePoint
{
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.ServiceModel;

    [System.ServiceModel.ServiceContract]
    internal interface IWSTrustFeb2005Contract
    {
        
        /// <summary>
        /// Messages are signed and encrypted, and BeginIssue must be paired with EndIssue on the
        /// returned IAsyncResult to obtain the reply message.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(ProtectionLevel=System.Net.Security.ProtectionLevel.EncryptAndSign, Action="http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue", ReplyAction="http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue", AsyncPattern=true)]
        System.IAsyncResult BeginIssue(System.ServiceModel.Channels.Message request, System.AsyncCallback callback, object state);
        System.ServiceModel.Channels.Message EndIssue(System.IAsyncResult asyncResult);
    }
}
