namespace CreditHandler.HeartlandPorticoService {
    using System.Xml.Serialization;
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://Hps.Exchange.PosGateway")]
    public partial class PosRequest : object, System.ComponentModel.INotifyPropertyChanged {
        
        private PosRequestVer10 ver10Field;
        
        private string clientTypeField;
        
        private string clientVerField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Ver1.0", Order=0)]
        public PosRequestVer10 Ver10 {
            get {
                return this.ver10Field;
            }
            set {
                this.ver10Field = value;
                this.RaisePropertyChanged("Ver10");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string clientType {
            get {
                return this.clientTypeField;
            }
            set {
                this.clientTypeField = value;
                this.RaisePropertyChanged("clientType");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string clientVer {
            get {
                return this.clientVerField;
            }
            set {
                this.clientVerField = value;
                this.RaisePropertyChanged("clientVer");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
