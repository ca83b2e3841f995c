/*
 * Holds the kiosk's settings as typed properties, so the legacy XML file can be read with
 * XmlSerializer and the values kept in Settings rows. Construction first gives Settings an empty
 * list, then calls LoadConfigProperties on the new instance. XmlSerializer builds objects through
 * the public parameterless constructor, so during a read that call runs before any element is
 * applied. Elements present in the file then overwrite the resulting values, and absent elements
 * leave them as they were.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Kiosk.Database;

namespace Kiosk.Configuration
{
    /// <summary>
    /// The kiosk's settings: typed properties for the code, and the Settings rows they are
    /// loaded from and saved to (see KioskConfigurationExtension). XmlSerializer reads the legacy
    /// Config/Kiosk.config into it; each *Specified flag tells whether its element was present.
    /// </summary>
    public class KioskConfiguration
    {
        public KioskConfiguration()
        {
            // The list is assigned before LoadConfigProperties is called, so it is already
            // non-null by the time that call runs on this instance.
            Settings = new List<Setting>();
            this.LoadConfigProperties();
        }

        /// <summary>
        /// Value-type properties with no matching *Specified property, such as this one and the
        /// next, are always written by XmlSerializer. On read, a missing element leaves the value
        /// set during construction.
        /// </summary>
        public bool CreditHandlerAllowCashCheckout { get; set; }
        public bool CreditHandlerCashCheckoutZeroChange { get; set; }
        public bool CancelationAudioAlert { get; set; }
        /// <summary>
        /// XmlSerializer sets a *Specified flag to true when it reads the matching element, and
        /// writes that element only while the flag is true. XmlIgnore keeps the flag itself out of
        /// the XML. Changing a value in code without raising its flag means the value is not
        /// written.
        /// </summary>
        [XmlIgnore]
        public bool CancelationAudioAlertSpecified { get; set; }
        public bool CreditHandlerOfflineCreditCardSales { get; set; }
        [XmlIgnore]
        public bool CreditHandlerOfflineCreditCardSalesSpecified { get; set; }
        public bool CreditHandlerOfflineSales { get; set; }
        [XmlIgnore]
        public bool CreditHandlerOfflineSalesSpecified { get; set; }
        public bool SuccessAudioAlert { get; set; }
        [XmlIgnore]
        public bool SuccessAudioAlertSpecified { get; set; }
        public bool BarcodeScannerPlaySound { get; set; }
        [XmlIgnore]
        public bool BarcodeScannerPlaySoundSpecified { get; set; }
        /// <summary>
        /// CameraSnapshotUpload has no flag, unlike its neighbours, so it is always written.
        /// </summary>
        public bool CameraSnapshotUpload { get; set; }
        public bool CameraEnabled { get; set; }
        [XmlIgnore]
        public bool CameraEnabledSpecified { get; set; }
        public bool DisplayReceiptOptional { get; set; }
        [XmlIgnore]
        public bool DisplayReceiptOptionalSpecified { get; set; }
        public bool OutOfServiceLockEnabled { get; set; }
        [XmlIgnore]
        public bool OutOfServiceLockEnabledSpecified { get; set; }
        public bool MultiLanguageEnabled { get; set; }
        [XmlIgnore]
        public bool MultiLanguageEnabledSpecified { get; set; }
        public bool ProductSearchEnabled { get; set; }
        [XmlIgnore]
        public bool ProductSearchEnabledSpecified { get; set; }

        /// <summary>
        /// A byte holds only 0 to 255. An XML value such as 300 makes deserialization fail instead
        /// of being clamped.
        /// </summary>
        public byte CreditHandlerMaxLifetime { get; set; }
        [XmlIgnore]
        public bool CreditHandlerMaxLifetimeSpecified { get; set; }
        public byte CreditHandlerTransactionTimeoutSeconds { get; set; }
        [XmlIgnore]
        public bool CreditHandlerTransactionTimeoutSecondsSpecified { get; set; }

        /// <summary>
        /// A ushort holds 0 to 65535. Larger numbers in the file make deserialization fail, just as
        /// they do for the byte properties above.
        /// </summary>
        public ushort CreditHandlerMaxNumberOfAttempts { get; set; }
        [XmlIgnore]
        public bool CreditHandlerMaxNumberOfAttemptsSpecified { get; set; }
        public ushort LynkRetryInterval { get; set; }
        [XmlIgnore]
        public bool LynkRetryIntervalSpecified { get; set; }
        public ushort LynkMaxNumberAttempts { get; set; }
        [XmlIgnore]
        public bool LynkMaxNumberAttemptsSpecified { get; set; }
        public ushort LynkMaxNumberPiggybackAttempts { get; set; }
        [XmlIgnore]
        public bool LynkMaxNumberPiggybackAttemptsSpecified { get; set; }
        /// <summary>
        /// Both Nayax terminal timeouts lack a flag, so they are always written and keep their
        /// constructed value when absent from the file.
        /// </summary>
        public ushort NayaxTerminalTimeout { get; set; }
        public ushort NayaxTerminalSessionTimeout { get; set; }
        public ushort CameraHeight { get; set; }
        [XmlIgnore]
        public bool CameraHeightSpecified { get; set; }
        public ushort CameraWidth { get; set; }
        [XmlIgnore]
        public bool CameraWidthSpecified { get; set; }
        public ushort TemperatureLogInterval { get; set; }
        [XmlIgnore]
        public bool TemperatureLogIntervalSpecified { get; set; }
        public ushort DisplayReceiptTimeout { get; set; }
        [XmlIgnore]
        public bool DisplayReceiptTimeoutSpecified { get; set; }
        public ushort ScreenSaverTimeout { get; set; }
        [XmlIgnore]
        public bool ScreenSaverTimeoutSpecified { get; set; }
        public ushort SessionTimeout { get; set; }
        [XmlIgnore]
        public bool SessionTimeoutSpecified { get; set; }
        public ushort ShoppingCartMaxQuantity { get; set; }
        [XmlIgnore]
        public bool ShoppingCartMaxQuantitySpecified { get; set; }

        /// <summary>
        /// These uint intervals and the Middleware values below accept 0 to 4294967295. Negative
        /// numbers in the XML cannot be parsed into them.
        /// </summary>
        public uint CreditHandlerRetryIntervalSeconds { get; set; }
        [XmlIgnore]
        public bool CreditHandlerRetryIntervalSecondsSpecified { get; set; }
        public uint MiddlewareSendCollections { get; set; }
        [XmlIgnore]
        public bool MiddlewareSendCollectionsSpecified { get; set; }
        public uint MiddlewareSendHeartbeat { get; set; }
        [XmlIgnore]
        public bool MiddlewareSendHeartbeatSpecified { get; set; }
        public uint MiddlewareSendMessages { get; set; }
        [XmlIgnore]
        public bool MiddlewareSendMessagesSpecified { get; set; }
        public uint MiddlewareSendReloads { get; set; }
        [XmlIgnore]
        public bool MiddlewareSendReloadsSpecified { get; set; }
        public uint MiddlewareSendSales { get; set; }
        [XmlIgnore]
        public bool MiddlewareSendSalesSpecified { get; set; }
        /// <summary>
        /// MiddlewareProvisioning has no flag, so it is always written.
        /// </summary>
        public uint MiddlewareProvisioning { get; set; }
        public uint MiddlewareUpdateConfiguration { get; set; }
        [XmlIgnore]
        public bool MiddlewareUpdateConfigurationSpecified { get; set; }
        public uint MiddlewareUpdateLocation { get; set; }
        [XmlIgnore]
        public bool MiddlewareUpdateLocationSpecified { get; set; }
        public uint MiddlewareUpdateProducts { get; set; }
        [XmlIgnore]
        public bool MiddlewareUpdateProductsSpecified { get; set; }
        public uint MiddlewareUpdateAdvertisements { get; set; }
        [XmlIgnore]
        public bool MiddlewareUpdateAdvertisementsSpecified { get; set; }
        public uint MiddlewareUpdatePromotions { get; set; }
        [XmlIgnore]
        public bool MiddlewareUpdatePromotionsSpecified { get; set; }
        /// <summary>
        /// UdpMessagePort has no flag. Its uint type admits numbers far above what a port number
        /// can be, so any range check would have to happen where the value is used.
        /// </summary>
        public uint UdpMessagePort { get; set; }

        /// <summary>
        /// This is the only signed integer here, and it has no flag, so it is always written.
        /// </summary>
        public int DP4500TimeoutMilleseconds { get; set; }

        /// <summary>
        /// Decimal keeps money amounts exact in base ten. XmlSerializer converts them with the
        /// invariant culture, so 12.5 is written as "12.5" whatever the machine's locale.
        /// </summary>
        public decimal CreditHandlerOfflineSalesDefaultBalance { get; set; }
        [XmlIgnore]
        public bool CreditHandlerOfflineSalesDefaultBalanceSpecified { get; set; }
        public decimal ShoppingCartMaxAmount { get; set; }
        [XmlIgnore]
        public bool ShoppingCartMaxAmountSpecified { get; set; }
        public decimal TieredPricingFee { get; set; }
        [XmlIgnore]
        public bool TieredPricingFeeSpecified { get; set; }

        /// <summary>
        /// String properties need no *Specified flag. XmlSerializer omits an element whose value is
        /// null, and a missing element leaves the property as it was constructed, which is null
        /// unless LoadConfigProperties set it.
        /// </summary>
        public string CreditHandlerCCReloadAmounts { get; set; }
        public string NayaxLynxUrl { get; set; }
        public string NayaxLynxUsername { get; set; }
        public string NayaxLynxPassword { get; set; }
        public string NayaxLynxTokenId { get; set; }
        public string OneCardDevKey { get; set; }
        public string OneCardOriginId { get; set; }
        public string OneCardOperatorId { get; set; }
        public string OneCardPin { get; set; }
        public string OneCardTerminalId { get; set; }
        public string OneCardUrl { get; set; }
        public string BillValidatorPort { get; set; }
        public string CameraSnapshotPath { get; set; }
        public string DP4500ComparisonThreshold { get; set; }
        public string NayaxTerminalPort { get; set; }
        public string UPT1000Port { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string AdminPassword { get; set; }
        public string MiddlewareUri { get; set; }
        public string MiddlewareApiKey { get; set; }
        public string UdpMessageSubnetAddress { get; set; }

        /// <summary>
        /// Enum values are written by member name. A name in the file that matches no member of the
        /// enum makes deserialization fail.
        /// </summary>
        public creditHandlerClientTypes CreditHandlerClient { get; set; }
        [XmlIgnore]
        public bool CreditHandlerClientSpecified { get; set; }
        public barcodeScannerTypes BarcodeScanner { get; set; }
        [XmlIgnore]
        public bool BarcodeScannerSpecified { get; set; }
        public billValidatorTypes BillValidatorReader { get; set; }
        [XmlIgnore]
        public bool BillValidatorReaderSpecified { get; set; }
        /// <summary>
        /// CastlesTerminal has no flag, and neither does NayaxTerminal below, so both are always
        /// written, defaulting to whichever enum member has the value zero unless set.
        /// </summary>
        public castlesTerminalTypes CastlesTerminal { get; set; }
        public doorSwitchTypes DoorSwitch { get; set; }
        [XmlIgnore]
        public bool DoorSwitchSpecified { get; set; }
        public fingerprintScannerTypes FingerprintScanner { get; set; }
        [XmlIgnore]
        public bool FingerprintScannerSpecified { get; set; }
        public magneticStripeReaderTypes MagneticStripeReader { get; set; }
        [XmlIgnore]
        public bool MagneticStripeReaderSpecified { get; set; }
        public nayaxTerminalTypes NayaxTerminal { get; set; }
        public sensorBoardTypes SensorBoard { get; set; }
        [XmlIgnore]
        public bool SensorBoardSpecified { get; set; }
        public themeTypes Theme { get; set; }
        [XmlIgnore]
        public bool ThemeSpecified { get; set; }
        public tieredPricingTypes TieredPricingType { get; set; }
        [XmlIgnore]
        public bool TieredPricingTypeSpecified { get; set; }
        /// <summary>
        /// TieredPricingFeeType has no flag, unlike TieredPricingType, so it is written even when
        /// the pricing type is left unspecified.
        /// </summary>
        public tieredPricingFeeTypes TieredPricingFeeType { get; set; }

        /// <summary>
        /// The monitors are written as one wrapper element holding an element per monitor. A null
        /// array is left out of the file. On read, a missing wrapper leaves the property as
        /// constructed.
        /// </summary>
        public temperatureMonitorType[] TemperatureMonitors { get; set; }

        /// <summary>
        /// XmlIgnore keeps these rows out of the XML, so reading the legacy file never fills or
        /// replaces this list. Its contents come only from code run outside the serializer,
        /// starting with the constructor.
        /// </summary>
        [XmlIgnore]
        public List<Setting> Settings { get; set; }
    }
}
