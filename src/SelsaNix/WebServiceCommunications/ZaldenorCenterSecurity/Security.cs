/*
 * SOAP client proxy for a login operation, offered as a blocking call and as a Begin/End
 * asynchronous pair. The constructor chooses the endpoint from application settings, keyed by the
 * full class name, and otherwise falls back to a built-in address. Calls go through the base
 * class's Invoke and BeginInvoke, which build the request from the operation name and an argument
 * array.
 */
namespace SelsaNix.WebServiceCommunications.ZaldenorCenterSecurity {
    /// <remarks/>
    [System.Web.Services.WebServiceBindingAttribute(Name="SecuritySoap", Namespace="http://www.zaldenor.com/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Security : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Security() {
            // If this setting is present it overrides the built-in endpoint below.
            string urlSetting = System.Configuration.ConfigurationSettings.AppSettings["SelsaNix.WebServiceCommunications.ZaldenorCenterSecurity.Security"];
            if ((urlSetting != null)) {
                this.Url = (urlSetting + "");
            }
            else {
                this.Url = "http://localhost/ZaldenorCenter/Security/Security.asmx";
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zaldenor.com/Login", RequestNamespace="http://www.zaldenor.com/", ResponseNamespace="http://www.zaldenor.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void Login(string username, string password) {
            // Username and password are sent in this order as the children of the wrapped Login
            // request. With no return value, success means Invoke returned without throwing.
            this.Invoke("Login", new object[] {
                        username,
                        password});
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginLogin(string username, string password, System.AsyncCallback callback, object asyncState) {
            // The asynchronous call completes only when EndLogin is called with the returned
            // IAsyncResult.
            return this.BeginInvoke("Login", new object[] {
                        username,
                        password}, callback, asyncState);
        }
        
        /// <remarks/>
        public void EndLogin(System.IAsyncResult asyncResult) {
            // Rethrows any failure from the login call.
            this.EndInvoke(asyncResult);
        }
    }
}
