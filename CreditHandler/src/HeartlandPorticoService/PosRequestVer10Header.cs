namespace CreditHandler.HeartlandPorticoService {
    using System.Xml.Serialization;
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://Hps.Exchange.PosGateway")]
    public partial class PosRequestVer10Header : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string gatewayTokenField;
        
        private int licenseIdField;
        
        private int siteIdField;
        
        private int deviceIdField;
        
        private string userNameField;
        
        private string passwordField;
        
        private string credentialTokenField;
        
        private string siteTraceField;
        
        private string developerIDField;
        
        private string versionNbrField;
        
        private string clerkIDField;
        
        private GPSCoordinatesType gPSCoordinatesField;
        
        private long clientTxnIdField;
        
        private bool clientTxnIdFieldSpecified;
        
        private string uniqueDeviceIdField;
        
        private string secretAPIKeyField;

        private System.DateTime posReqDTField;

        private bool posReqDTFieldSpecified;

        public PosRequestVer10Header() {
            this.licenseIdField = 0;
            this.siteIdField = 0;
            this.deviceIdField = 0;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string GatewayToken {
            get {
                return this.gatewayTokenField;
            }
            set {
                this.gatewayTokenField = value;
                this.RaisePropertyChanged("GatewayToken");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int LicenseId {
            get {
                return this.licenseIdField;
            }
            set {
                this.licenseIdField = value;
                this.RaisePropertyChanged("LicenseId");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int SiteId {
            get {
                return this.siteIdField;
            }
            set {
                this.siteIdField = value;
                this.RaisePropertyChanged("SiteId");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int DeviceId {
            get {
                return this.deviceIdField;
            }
            set {
                this.deviceIdField = value;
                this.RaisePropertyChanged("DeviceId");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public string UserName {
            get {
                return this.userNameField;
            }
            set {
                this.userNameField = value;
                this.RaisePropertyChanged("UserName");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
                this.RaisePropertyChanged("Password");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string CredentialToken {
            get {
                return this.credentialTokenField;
            }
            set {
                this.credentialTokenField = value;
                this.RaisePropertyChanged("CredentialToken");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public string SiteTrace {
            get {
                return this.siteTraceField;
            }
            set {
                this.siteTraceField = value;
                this.RaisePropertyChanged("SiteTrace");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public string DeveloperID {
            get {
                return this.developerIDField;
            }
            set {
                this.developerIDField = value;
                this.RaisePropertyChanged("DeveloperID");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public string VersionNbr {
            get {
                return this.versionNbrField;
            }
            set {
                this.versionNbrField = value;
                this.RaisePropertyChanged("VersionNbr");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=10)]
        public string ClerkID {
            get {
                return this.clerkIDField;
            }
            set {
                this.clerkIDField = value;
                this.RaisePropertyChanged("ClerkID");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=11)]
        public GPSCoordinatesType GPSCoordinates {
            get {
                return this.gPSCoordinatesField;
            }
            set {
                this.gPSCoordinatesField = value;
                this.RaisePropertyChanged("GPSCoordinates");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=12)]
        public long ClientTxnId {
            get {
                return this.clientTxnIdField;
            }
            set {
                this.clientTxnIdField = value;
                this.RaisePropertyChanged("ClientTxnId");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ClientTxnIdSpecified {
            get {
                return this.clientTxnIdFieldSpecified;
            }
            set {
                this.clientTxnIdFieldSpecified = value;
                this.RaisePropertyChanged("ClientTxnIdSpecified");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=13)]
        public string UniqueDeviceId {
            get {
                return this.uniqueDeviceIdField;
            }
            set {
                this.uniqueDeviceIdField = value;
                this.RaisePropertyChanged("UniqueDeviceId");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=14)]
        public string SecretAPIKey {
            get {
                return this.secretAPIKeyField;
            }
            set {
                this.secretAPIKeyField = value;
                this.RaisePropertyChanged("SecretAPIKey");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=15)]
        public System.DateTime PosReqDT {
            get {
                return this.posReqDTField;
            }
            set {
                this.posReqDTField = value;
                this.RaisePropertyChanged("PosReqDT");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PosReqDTSpecified {
            get {
                return this.posReqDTFieldSpecified;
            }
            set {
                this.posReqDTFieldSpecified = value;
                this.RaisePropertyChanged("PosReqDTSpecified");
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
