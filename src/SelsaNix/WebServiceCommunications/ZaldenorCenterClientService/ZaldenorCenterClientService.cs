/*
 * Client proxy for a SOAP web service, built on SoapHttpClientProtocol, with request and response
 * data types that XmlSerializer maps to and from the service's XML namespace. Each service
 * operation is exposed three ways: a blocking method, and a Begin/End pair for asynchronous use.
 * All of them pass the operation name and an argument array to the base class's Invoke,
 * BeginInvoke or EndInvoke, which build the wrapped document/literal message and parse the reply.
 * The constructor picks the endpoint before any call is made. HostInfo, Address and
 * UpgradeInformation are plain field containers; their Name and UpgradeVersion members travel as
 * XML attributes rather than child elements.
 */
namespace SelsaNix.WebServiceCommunications.ZaldenorCenterClientService {
    /// <remarks/>
    [System.Web.Services.WebServiceBindingAttribute(Name="ClientUtilsSoap", Namespace="http://www.zaldenor.com/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ClientUtils : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public ClientUtils() {
            // The app settings key is the full class name. When it is present it replaces the
            // built-in endpoint, so the target can be changed in configuration without touching
            // code.
            string urlSetting = System.Configuration.ConfigurationSettings.AppSettings["SelsaNix.WebServiceCommunications.ZaldenorCenterClientService.ClientUtils"];
            if ((urlSetting != null)) {
                this.Url = (urlSetting + "");
            }
            else {
                this.Url = "https://center.zaldenor.com/Client/ClientUtils.asmx";
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/GetHostInfo", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public HostInfo GetHostInfo(string productkey) {
            // Invoke serializes the array in order into a request element named after the
            // operation, so the array order must match the service's parameter order. The reply's
            // return value comes back as element 0.
            object[] results = this.Invoke("GetHostInfo", new object[] {
                        productkey});
            // The cast relies on the response element having been mapped to HostInfo by the SOAP
            // binding on this method.
            return ((HostInfo)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetHostInfo(string productkey, System.AsyncCallback callback, object asyncState) {
            // This starts the same call without blocking. The callback runs when the call
            // completes, with asyncState handed through unchanged. The returned IAsyncResult must
            // be passed to EndGetHostInfo to get the result.
            return this.BeginInvoke("GetHostInfo", new object[] {
                        productkey}, callback, asyncState);
        }
        
        /// <remarks/>
        public HostInfo EndGetHostInfo(System.IAsyncResult asyncResult) {
            // EndInvoke waits if the call is still running and rethrows any fault from the call,
            // so errors surface here rather than in BeginGetHostInfo.
            object[] results = this.EndInvoke(asyncResult);
            return ((HostInfo)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/PingCenter", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string PingCenter() {
            // This operation takes no parameters, so an empty array is sent and the request
            // element has no children.
            object[] results = this.Invoke("PingCenter", new object[0]);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginPingCenter(System.AsyncCallback callback, object asyncState) {
            // Same operation as PingCenter, started asynchronously; the reply text is read with
            // EndPingCenter.
            return this.BeginInvoke("PingCenter", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public string EndPingCenter(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            // The service's reply is returned as text in element 0.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/GetClientUpgradeAddress", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public UpgradeInformation GetClientUpgradeAddress(string CurrentVersion, string ProductKey) {
            // CurrentVersion is placed before ProductKey to match the order of the wrapped
            // request's child elements.
            object[] results = this.Invoke("GetClientUpgradeAddress", new object[] {
                        CurrentVersion,
                        ProductKey});
            return ((UpgradeInformation)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetClientUpgradeAddress(string CurrentVersion, string ProductKey, System.AsyncCallback callback, object asyncState) {
            // The arguments must keep the same order as in the blocking GetClientUpgradeAddress.
            return this.BeginInvoke("GetClientUpgradeAddress", new object[] {
                        CurrentVersion,
                        ProductKey}, callback, asyncState);
        }
        
        /// <remarks/>
        public UpgradeInformation EndGetClientUpgradeAddress(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UpgradeInformation)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/GetClientUpgradeAddressType", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public UpgradeInformation GetClientUpgradeAddressType(string CurrentVersion, string ProductKey, ClientVersionType Type) {
            // XmlSerializer writes the ClientVersionType value by its enum member name, not its
            // number.
            object[] results = this.Invoke("GetClientUpgradeAddressType", new object[] {
                        CurrentVersion,
                        ProductKey,
                        Type});
            return ((UpgradeInformation)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetClientUpgradeAddressType(string CurrentVersion, string ProductKey, ClientVersionType Type, System.AsyncCallback callback, object asyncState) {
            // Asynchronous form of GetClientUpgradeAddressType; the three arguments keep the same
            // order.
            return this.BeginInvoke("GetClientUpgradeAddressType", new object[] {
                        CurrentVersion,
                        ProductKey,
                        Type}, callback, asyncState);
        }
        
        /// <remarks/>
        public UpgradeInformation EndGetClientUpgradeAddressType(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((UpgradeInformation)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/SendEmailSupport", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SendEmailSupport(string Subject, string Body, bool Html) {
            // The operation returns nothing, so Invoke's result array is discarded; failures still
            // surface as exceptions from Invoke.
            this.Invoke("SendEmailSupport", new object[] {
                        Subject,
                        Body,
                        Html});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSendEmailSupport(string Subject, string Body, bool Html, System.AsyncCallback callback, object asyncState) {
            // Asynchronous form of SendEmailSupport with the same argument order.
            return this.BeginInvoke("SendEmailSupport", new object[] {
                        Subject,
                        Body,
                        Html}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndSendEmailSupport(System.IAsyncResult asyncResult) {
            // Even with no return value, EndSendEmailSupport must be called to learn whether the
            // call failed.
            this.EndInvoke(asyncResult);
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.zaldenor.com/")]
    public class HostInfo {
        
        /// <remarks/>
        public string ProductKey;
        
        /// <remarks/>
        public System.Guid SystemAppId;
        
        /// <remarks/>
        public string Application;
        
        /// <remarks/>
        public string AppHandle;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Address[] Addresses;
        
        /// <remarks/>
        public int Offset;
        
        /// <remarks/>
        public int SplashDelay;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.zaldenor.com/")]
    public class Address {
        
        /// <remarks/>
        public string Host;
        
        /// <remarks/>
        public int Port;
        
        /// <remarks/>
        public int SecurePort;
        
        /// <remarks/>
        public int Priority;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.zaldenor.com/")]
    public class UpgradeInformation {
        
        /// <remarks/>
        public string UpgradeUrl;
        
        /// <remarks/>
        public string UpgradeVerification;
        
        /// <remarks/>
        public System.DateTime UpgradeDate;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string UpgradeVersion;
    }
}
