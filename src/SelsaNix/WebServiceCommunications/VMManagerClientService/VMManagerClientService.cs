/*
 * Declares a SOAP client whose one operation, IsHostRunning, is sent with no parameters through
 * SoapHttpClientProtocol.Invoke and returns the first element of the reply as a string.
 */
namespace SelsaNix.WebServiceCommunications.VMManagerClientService {
    /// <remarks/>
    [System.Web.Services.WebServiceBindingAttribute(Name="ClientServiceSoap", Namespace="http://www.zaldenor.com/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ClientService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/IsHostRunning", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string IsHostRunning() {
            // Invoke sends the document/literal, wrapped request described by the attribute above
            // and returns the response parts in order.
            object[] results = this.Invoke("IsHostRunning", new object[0]);
            // The result is cast rather than converted, so a reply that is not a string throws
            // InvalidCastException.
            return ((string)(results[0]));
        }
    }
}
