using System.Xml.Serialization;
// 
// Dieser Quellcode wurde automatisch generiert von xsd, Version=4.0.30319.1.
// 


namespace Zenvibex.ObraNia.ChargingStation.IEC15118.AppProtocol {

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:iso:15118:2:2010:AppProtocol")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:iso:15118:2:2010:AppProtocol", IsNullable=false)]
    public class supportedAppProtocolReq {
        
        private AppProtocolType[] appProtocolField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AppProtocol", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public AppProtocolType[] AppProtocol {
            get {
                return this.appProtocolField;
            }
            set {
                this.appProtocolField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:AppProtocol")]
    public class AppProtocolType {
        
        private string protocolNamespaceField;
        
        private uint versionNumberMajorField;
        
        private uint versionNumberMinorField;
        
        private byte schemaIDField;
        
        private byte priorityField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="anyURI")]
        public string ProtocolNamespace {
            get {
                return this.protocolNamespaceField;
            }
            set {
                this.protocolNamespaceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public uint VersionNumberMajor {
            get {
                return this.versionNumberMajorField;
            }
            set {
                this.versionNumberMajorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public uint VersionNumberMinor {
            get {
                return this.versionNumberMinorField;
            }
            set {
                this.versionNumberMinorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public byte SchemaID {
            get {
                return this.schemaIDField;
            }
            set {
                this.schemaIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public byte Priority {
            get {
                return this.priorityField;
            }
            set {
                this.priorityField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:iso:15118:2:2010:AppProtocol")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:iso:15118:2:2010:AppProtocol", IsNullable=false)]
    public class supportedAppProtocolRes {
        
        private responseCodeType responseCodeField;
        
        private byte schemaIDField;
        
        private bool schemaIDFieldSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public responseCodeType ResponseCode {
            get {
                return this.responseCodeField;
            }
            set {
                this.responseCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public byte SchemaID {
            get {
                return this.schemaIDField;
            }
            set {
                this.schemaIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SchemaIDSpecified {
            get {
                return this.schemaIDFieldSpecified;
            }
            set {
                this.schemaIDFieldSpecified = value;
            }
        }
    }
}
