namespace SelsaNix.WebServiceCommunications.ZaldenorCenterClientService {
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.zaldenor.com/")]
    public enum ClientVersionType {
        
        /// <remarks/>
        CSHARP_WINDOWS,
        
        /// <remarks/>
        JAVA_WINDOWS,
        
        /// <remarks/>
        JAVA_MAC,
        
        /// <remarks/>
        JAVA_LINUX,
    }
}
